// Example for iPodModuleDataRows: a caller makes each table, adds typed rows, and reads and
// changes them through the row properties.
using System;
using iPodModule.DataRows;
using iPodModule.DataTables;

class DataRowsExample
{
    static void Main()
    {
        iPodConfigDataTable config = new iPodConfigDataTable();
        // NewRow gives a row with the table's columns that is not yet in the table, and the cast
        // exposes its typed properties.
        iPodConfigRow configRow = (iPodConfigRow)config.NewRow();
        configRow.LastConnectediPodVolumeLabel = "MY IPOD";
        configRow.LastConnectediPodiTunesDBModdified = new DateTime(2026, 12, 1, 18, 0, 0);
        // The row belongs to the table's Rows only after Add.
        config.Rows.Add(configRow);
        Console.WriteLine(config.TableName + ": " + configRow.LastConnectediPodVolumeLabel + ", " + configRow.LastConnectediPodiTunesDBModdified.ToString("s"));

        MusicDataTable music = new MusicDataTable();
        MusicRow song = (MusicRow)music.NewRow();
        song.TrackID = 1; song.Title = "Intro"; song.Album = "First"; song.Artist = "Band"; song.Location = ":iPod_Control:Music:F00:A.mp3";
        music.Rows.Add(song);
        // Setting a property after Add changes the row already in the table, so the line below
        // prints "Intro (live)".
        song.Title = "Intro (live)";
        Console.WriteLine(music.TableName + ": " + song.TrackID + " " + song.Title + " / " + song.Album + " / " + song.Artist + " at " + song.Location);

        PodCastDataTable podcasts = new PodCastDataTable();
        PodCastRow episode = (PodCastRow)podcasts.NewRow();
        episode.TrackID = 2; episode.Title = "Episode 1"; episode.Album = "Show"; episode.Artist = "Host"; episode.Location = ":iPod_Control:Music:F01:B.mp3";
        // Podcast rows carry these extra fields besides the track fields shared with music and
        // video rows.
        episode.Genre = "Talk"; episode.Description = "The first one"; episode.EnclosureURL = "http://example.org/1.mp3"; episode.RSS_URL = "http://example.org/feed";
        podcasts.Rows.Add(episode);
        Console.WriteLine(podcasts.TableName + ": " + episode.Title + " (" + episode.Genre + ") " + episode.Description + ", " + episode.EnclosureURL + " from " + episode.RSS_URL);

        VideoDataTable videos = new VideoDataTable();
        VideoRow clip = (VideoRow)videos.NewRow();
        clip.TrackID = 3; clip.Title = "Clip"; clip.Album = "Videos"; clip.Artist = "Band"; clip.Location = ":iPod_Control:Music:F02:C.m4v";
        videos.Rows.Add(clip);
        // Set after Add, so the output shows "Other Band", and the count is 1 because one row was
        // added.
        clip.Artist = "Other Band";
        Console.WriteLine(videos.TableName + ": " + clip.TrackID + " " + clip.Title + " by " + clip.Artist + ", " + videos.Rows.Count + " row");
    }
}
