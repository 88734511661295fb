namespace iPodModule.DataRows {
    
    
    /// <summary>
    ///Represents strongly named DataRow class.
    ///</summary>
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class iPodConfigRow : global::System.Data.DataRow {
        
        private iPodModule.DataTables.iPodConfigDataTable tableiPodConfig;
        
        internal iPodConfigRow(global::System.Data.DataRowBuilder drBuilder) : 
                base(drBuilder) {
            this.tableiPodConfig = ((iPodModule.DataTables.iPodConfigDataTable)(this.Table));
        }
        
        public iPodModule.DataTables.iPodConfigDataTable iPodConfigDataTable {
            get {
                return this.tableiPodConfig;
            }
        }
        
        public string LastConnectediPodVolumeLabel {
            get {
                return ((string)(this[this.iPodConfigDataTable.LastConnectediPodVolumeLabelColumn]));
            }
            set {
                this[this.iPodConfigDataTable.LastConnectediPodVolumeLabelColumn] = value;
            }
        }
        
        public System.DateTime LastConnectediPodiTunesDBModdified {
            get {
                return ((global::System.DateTime)(this[this.iPodConfigDataTable.LastConnectediPodiTunesDBModdifiedColumn]));
            }
            set {
                this[this.iPodConfigDataTable.LastConnectediPodiTunesDBModdifiedColumn] = value;
            }
        }
    }
}
