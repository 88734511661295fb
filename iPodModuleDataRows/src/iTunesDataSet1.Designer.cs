namespace iPodModule.DataRows {
    
    
    /// <summary>
    ///Represents strongly named DataRow class.
    ///</summary>
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class MusicRow : global::System.Data.DataRow {
        
        private iPodModule.DataTables.MusicDataTable tableMusic;
        
        internal MusicRow(global::System.Data.DataRowBuilder drBuilder) : 
                base(drBuilder) {
            this.tableMusic = ((iPodModule.DataTables.MusicDataTable)(this.Table));
        }
        
        public iPodModule.DataTables.MusicDataTable MusicDataTable {
            get {
                return this.tableMusic;
            }
        }
        
        public int TrackID {
            get {
                return ((int)(this[this.MusicDataTable.TrackIDColumn]));
            }
            set {
                this[this.MusicDataTable.TrackIDColumn] = value;
            }
        }
        
        public string Title {
            get {
                return ((string)(this[this.MusicDataTable.TitleColumn]));
            }
            set {
                this[this.MusicDataTable.TitleColumn] = value;
            }
        }
        
        public string Album {
            get {
                return ((string)(this[this.MusicDataTable.AlbumColumn]));
            }
            set {
                this[this.MusicDataTable.AlbumColumn] = value;
            }
        }
        
        public string Artist {
            get {
                return ((string)(this[this.MusicDataTable.ArtistColumn]));
            }
            set {
                this[this.MusicDataTable.ArtistColumn] = value;
            }
        }
        
        public string Location {
            get {
                return ((string)(this[this.MusicDataTable.LocationColumn]));
            }
            set {
                this[this.MusicDataTable.LocationColumn] = value;
            }
        }
    }
    
    /// <summary>
    ///Represents strongly named DataRow class.
    ///</summary>
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class PodCastRow : global::System.Data.DataRow {
        
        private iPodModule.DataTables.PodCastDataTable tablePodCast;
        
        internal PodCastRow(global::System.Data.DataRowBuilder drBuilder) : 
                base(drBuilder) {
            this.tablePodCast = ((iPodModule.DataTables.PodCastDataTable)(this.Table));
        }
        
        public iPodModule.DataTables.PodCastDataTable PodCastDataTable {
            get {
                return this.tablePodCast;
            }
        }
        
        public int TrackID {
            get {
                return ((int)(this[this.PodCastDataTable.TrackIDColumn]));
            }
            set {
                this[this.PodCastDataTable.TrackIDColumn] = value;
            }
        }
        
        public string Title {
            get {
                return ((string)(this[this.PodCastDataTable.TitleColumn]));
            }
            set {
                this[this.PodCastDataTable.TitleColumn] = value;
            }
        }
        
        public string Album {
            get {
                return ((string)(this[this.PodCastDataTable.AlbumColumn]));
            }
            set {
                this[this.PodCastDataTable.AlbumColumn] = value;
            }
        }
        
        public string Artist {
            get {
                return ((string)(this[this.PodCastDataTable.ArtistColumn]));
            }
            set {
                this[this.PodCastDataTable.ArtistColumn] = value;
            }
        }
        
        public string Location {
            get {
                return ((string)(this[this.PodCastDataTable.LocationColumn]));
            }
            set {
                this[this.PodCastDataTable.LocationColumn] = value;
            }
        }
        
        public string Genre {
            get {
                return ((string)(this[this.PodCastDataTable.GenreColumn]));
            }
            set {
                this[this.PodCastDataTable.GenreColumn] = value;
            }
        }
        
        public string Description {
            get {
                return ((string)(this[this.PodCastDataTable.DescriptionColumn]));
            }
            set {
                this[this.PodCastDataTable.DescriptionColumn] = value;
            }
        }
        
        public string EnclosureURL {
            get {
                return ((string)(this[this.PodCastDataTable.EnclosureURLColumn]));
            }
            set {
                this[this.PodCastDataTable.EnclosureURLColumn] = value;
            }
        }
        
        public string RSS_URL {
            get {
                return ((string)(this[this.PodCastDataTable.RSS_URLColumn]));
            }
            set {
                this[this.PodCastDataTable.RSS_URLColumn] = value;
            }
        }
    }
    
    /// <summary>
    ///Represents strongly named DataRow class.
    ///</summary>
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class VideoRow : global::System.Data.DataRow {
        
        private iPodModule.DataTables.VideoDataTable tableVideo;
        
        internal VideoRow(global::System.Data.DataRowBuilder drBuilder) : 
                base(drBuilder) {
            this.tableVideo = ((iPodModule.DataTables.VideoDataTable)(this.Table));
        }
        
        public iPodModule.DataTables.VideoDataTable VideoDataTable {
            get {
                return this.tableVideo;
            }
        }
        
        public int TrackID {
            get {
                return ((int)(this[this.VideoDataTable.TrackIDColumn]));
            }
            set {
                this[this.VideoDataTable.TrackIDColumn] = value;
            }
        }
        
        public string Title {
            get {
                return ((string)(this[this.VideoDataTable.TitleColumn]));
            }
            set {
                this[this.VideoDataTable.TitleColumn] = value;
            }
        }
        
        public string Album {
            get {
                return ((string)(this[this.VideoDataTable.AlbumColumn]));
            }
            set {
                this[this.VideoDataTable.AlbumColumn] = value;
            }
        }
        
        public string Artist {
            get {
                return ((string)(this[this.VideoDataTable.ArtistColumn]));
            }
            set {
                this[this.VideoDataTable.ArtistColumn] = value;
            }
        }
        
        public string Location {
            get {
                return ((string)(this[this.VideoDataTable.LocationColumn]));
            }
            set {
                this[this.VideoDataTable.LocationColumn] = value;
            }
        }
    }
}
