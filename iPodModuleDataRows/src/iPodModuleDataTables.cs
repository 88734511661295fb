/*
 * Typed ADO.NET tables: one for the iPod config and three for track lists, Music, PodCast and
 * Video. Each constructor names the table and adds its columns in a fixed order, keeping each
 * DataColumn in a property so callers need no lookup by name. DataTable.NewRow calls
 * NewRowFromBuilder, so new rows come out as the matching class from iPodModule.DataRows.
 * GetRowType gives DataTable the row type it uses when it makes arrays of rows, so both overrides
 * in a table must name the same class.
 */
namespace iPodModule.DataTables {
    
    
    /// <summary>
    ///The iPodConfig table; NewRow gives an iPodConfigRow.
    ///</summary>
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class iPodConfigDataTable : global::System.Data.DataTable {
        
        public iPodConfigDataTable() : 
                base("iPodConfig") {
            // Columns.Add returns the column it made, so each property holds the table's own
            // column. The order here fixes the ordinals: LastConnectediPodVolumeLabel is 0 and
            // LastConnectediPodiTunesDBModdified is 1.
            this.LastConnectediPodVolumeLabelColumn = this.Columns.Add("LastConnectediPodVolumeLabel", typeof(string));
            this.LastConnectediPodiTunesDBModdifiedColumn = this.Columns.Add("LastConnectediPodiTunesDBModdified", typeof(global::System.DateTime));
        }
        
        public global::System.Data.DataColumn LastConnectediPodVolumeLabelColumn { get; private set; }
        
        public global::System.Data.DataColumn LastConnectediPodiTunesDBModdifiedColumn { get; private set; }
        
        /// <summary>
        /// DataTable.NewRow hands its builder here, and the builder goes unchanged into the row's
        /// constructor.
        /// </summary>
        protected override global::System.Data.DataRow NewRowFromBuilder(global::System.Data.DataRowBuilder builder) {
            return new iPodModule.DataRows.iPodConfigRow(builder);
        }
        
        protected override global::System.Type GetRowType() {
            return typeof(iPodModule.DataRows.iPodConfigRow);
        }
    }
    
    /// <summary>
    ///The columns that the Music, PodCast and Video tables share.
    ///</summary>
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public abstract class TrackDataTable : global::System.Data.DataTable {
        
        /// <summary>
        /// The base constructor runs before a subclass's constructor body, so these five columns
        /// always take ordinals 0 to 4. PodCast's own columns follow them: Genre 5, Description 6,
        /// EnclosureURL 7 and RSS_URL 8.
        /// </summary>
        protected TrackDataTable(string tableName) : 
                base(tableName) {
            // TrackID is a plain int column. No key or unique constraint is set here, so two rows
            // may hold the same TrackID.
            this.TrackIDColumn = this.Columns.Add("TrackID", typeof(int));
            this.TitleColumn = this.Columns.Add("Title", typeof(string));
            this.AlbumColumn = this.Columns.Add("Album", typeof(string));
            this.ArtistColumn = this.Columns.Add("Artist", typeof(string));
            this.LocationColumn = this.Columns.Add("Location", typeof(string));
        }
        
        public global::System.Data.DataColumn TrackIDColumn { get; private set; }
        
        public global::System.Data.DataColumn TitleColumn { get; private set; }
        
        public global::System.Data.DataColumn AlbumColumn { get; private set; }
        
        public global::System.Data.DataColumn ArtistColumn { get; private set; }
        
        public global::System.Data.DataColumn LocationColumn { get; private set; }
    }
    
    /// <summary>
    ///The Music table; NewRow gives a MusicRow.
    ///</summary>
    public class MusicDataTable : TrackDataTable {
        
        /// <summary>
        /// Music adds no columns of its own, so its rows hold only the five shared track columns.
        /// </summary>
        public MusicDataTable() : 
                base("Music") {
        }
        
        /// <summary>
        /// Rows are built as MusicRow. GetRowType below names the same class, and the two have to
        /// match.
        /// </summary>
        protected override global::System.Data.DataRow NewRowFromBuilder(global::System.Data.DataRowBuilder builder) {
            return new iPodModule.DataRows.MusicRow(builder);
        }
        
        protected override global::System.Type GetRowType() {
            return typeof(iPodModule.DataRows.MusicRow);
        }
    }
    
    /// <summary>
    ///The PodCast table; NewRow gives a PodCastRow.
    ///</summary>
    public class PodCastDataTable : TrackDataTable {
        
        public PodCastDataTable() : 
                base("PodCast") {
            // These four columns are added after the five shared ones, so the shared columns keep
            // their ordinals in every track table.
            this.GenreColumn = this.Columns.Add("Genre", typeof(string));
            this.DescriptionColumn = this.Columns.Add("Description", typeof(string));
            this.EnclosureURLColumn = this.Columns.Add("EnclosureURL", typeof(string));
            this.RSS_URLColumn = this.Columns.Add("RSS_URL", typeof(string));
        }
        
        public global::System.Data.DataColumn GenreColumn { get; private set; }
        
        public global::System.Data.DataColumn DescriptionColumn { get; private set; }
        
        public global::System.Data.DataColumn EnclosureURLColumn { get; private set; }
        
        public global::System.Data.DataColumn RSS_URLColumn { get; private set; }
        
        protected override global::System.Data.DataRow NewRowFromBuilder(global::System.Data.DataRowBuilder builder) {
            return new iPodModule.DataRows.PodCastRow(builder);
        }
        
        protected override global::System.Type GetRowType() {
            return typeof(iPodModule.DataRows.PodCastRow);
        }
    }
    
    /// <summary>
    ///The Video table; NewRow gives a VideoRow.
    ///</summary>
    public class VideoDataTable : TrackDataTable {
        
        /// <summary>
        /// Like Music, Video has only the shared columns and differs only in its table name and its
        /// row class.
        /// </summary>
        public VideoDataTable() : 
                base("Video") {
        }
        
        protected override global::System.Data.DataRow NewRowFromBuilder(global::System.Data.DataRowBuilder builder) {
            return new iPodModule.DataRows.VideoRow(builder);
        }
        
        protected override global::System.Type GetRowType() {
            return typeof(iPodModule.DataRows.VideoRow);
        }
    }
}
