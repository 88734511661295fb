/*
 * Checks the typed iPodModule rows and tables: NewRow and Rows.Add yield the typed row classes,
 * their properties read and write the matching columns, and column types still hold.
 */
using System;
using System.Data;
using iPodModule.DataRows;
using iPodModule.DataTables;
using Xunit;

public class DataRowsTests
{
    [Fact]
    public void iPodConfigRowsAreTypedAndKeepTheirValues()
    {
        iPodConfigDataTable table = new iPodConfigDataTable();
        iPodConfigRow row = (iPodConfigRow)table.NewRow();
        row.LastConnectediPodVolumeLabel = "IPOD";
        row.LastConnectediPodiTunesDBModdified = new DateTime(2026, 1, 2);
        table.Rows.Add(row);

        iPodConfigRow read = (iPodConfigRow)table.Rows[0];
        Assert.Same(table, read.iPodConfigDataTable);
        Assert.Equal("IPOD", read.LastConnectediPodVolumeLabel);
        Assert.Equal(new DateTime(2026, 1, 2), read["LastConnectediPodiTunesDBModdified"]);
        // A string that does not convert to the DateTime column makes the indexer throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => read["LastConnectediPodiTunesDBModdified"] = "not a date");
    }

    [Fact]
    public void MusicRowsChangeThroughTheirProperties()
    {
        MusicDataTable table = new MusicDataTable();
        MusicRow row = (MusicRow)table.NewRow();
        row.TrackID = 7; row.Title = "Song"; row.Album = "Album"; row.Artist = "Artist"; row.Location = "a.mp3";
        table.Rows.Add(row);
        // The row is the object now held by the table, so setting Title afterwards changes the
        // table's value.
        row.Title = "Other";

        Assert.Equal("Music", table.TableName);
        // ItemArray gives the columns in the order TrackID, Title, Album, Artist, Location.
        Assert.Equal(new object[] { 7, "Other", "Album", "Artist", "a.mp3" }, table.Rows[0].ItemArray);
        Assert.Equal(7, ((MusicRow)table.Select("Title = 'Other'")[0]).TrackID);
    }

    [Fact]
    public void PodCastRowsHoldTheFeedColumns()
    {
        PodCastDataTable table = new PodCastDataTable();
        PodCastRow row = (PodCastRow)table.NewRow();
        row.TrackID = 1; row.Title = "Ep"; row.Album = "Show"; row.Artist = "Host"; row.Location = "b.mp3";
        row.Genre = "Talk"; row.Description = "First"; row.EnclosureURL = "http://e/1.mp3"; row.RSS_URL = "http://e/rss";
        table.Rows.Add(row);

        PodCastRow read = (PodCastRow)table.Rows[0];
        // The four feed columns come on top of the five that music rows have.
        Assert.Equal(new[] { "Talk", "First", "http://e/1.mp3", "http://e/rss" }, new[] { read.Genre, read.Description, read.EnclosureURL, read.RSS_URL });
        Assert.Equal("Ep", read["Title"]);
    }

    [Fact]
    public void VideoRowsAreTyped()
    {
        VideoDataTable table = new VideoDataTable();
        // Rows.Add with values still builds the row through the table, so it is a VideoRow.
        table.Rows.Add(3, "Clip", "Videos", "Band", "c.m4v");

        VideoRow row = Assert.IsType<VideoRow>(table.Rows[0]);
        row.Artist = "Other";
        Assert.Equal("Other", table.Rows[0]["Artist"]);
        Assert.Equal(3, row.TrackID);
        // Only TrackID is given, so Title stays DBNull, and reading it through the property throws
        // InvalidCastException.
        Assert.Throws<InvalidCastException>(() => ((VideoRow)table.Rows.Add(4)).Title);
    }
}
