using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Data.SQLite;
using System.Data;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.ComponentModel;

using CyvoVoSystem;

namespace ZalleRia {
    /// <summary>
    /// Interaction logic for DBControl.xaml
    /// </summary>
    public partial class DBControl : UserControl, INotifyPropertyChanged {

        private ListenSQL ListenDB; //This class has methods for accessing the DB
        private String theDBTableName; //This is either Inventory or Maintenance
        private DataTable _theDataTable; //This is the DataTable that goes with the DataGrid
        private String DBPath = ""; //The Full Path

        /// <summary>
        /// Set when a cell edit ends, and cleared once that edit has been written.
        /// </summary>
        private Boolean bCellEditEnded = false;

        private MainWindow parentWin; //The main window that holds this control

        //------Constructor-------------
        //------------------------------
        /// <summary>Constructor for this control</summary>
        public DBControl() {
            InitializeComponent();     
            ListenDB = new ListenSQL();
            // The XAML bindings (TheDataTable, NoRecsFound) resolve against this control.
            DataContext = this;
        }


        /// <summary>This sets up the control; dbPath is the full path for the Inventory
        /// database. pWin is the parent window.</summary>
        public void SetDBFile(String dbPath, String tableName, MainWindow pWin) {
            parentWin = pWin;
            theDBTableName = tableName;
            // Only the grid for this table is shown. The other is disabled and unbound, so it does
            // not also build columns from TheDataTable. Any other name leaves both grids
            // collapsed.
            switch (this.theDBTableName) {
                case "Inventory":
                    theInventoryGrid.Visibility = Visibility.Visible;
                    theMaintGrid.IsEnabled = false;
                    BindingOperations.ClearBinding(theMaintGrid, DataGrid.ItemsSourceProperty);
                    break;
                case "Maintenance":
                    theMaintGrid.Visibility = Visibility.Visible;
                    theInventoryGrid.IsEnabled = false;
                    BindingOperations.ClearBinding(theInventoryGrid, DataGrid.ItemsSourceProperty);
                    break;
                default:
                    break;
            }
            DBPath = dbPath;
            // The path must be set before GetNumRecords below reads the database.
            ListenDB.DBFilePath = DBPath; //Moved here 3-16-12
            theTransport.SetUpTransport(this, theDBTableName);

            //Now set up the DB with the person who called us
            String countRecordsCommand = "SELECT count(*) as IsExists FROM " + theDBTableName;
            theTransport.TotalRecs = ListenDB.GetNumRecords(countRecordsCommand); //Moved here 3-16-12
            // Paging starts at the first page with the configured page size.
            theTransport.CurPage = 0;
            theTransport.RecsPerPage = Properties.Settings.Default.RecsPerPage;
            DBGotoPage();
        }

        /// <summary>Used when you want to show information for only a given UnitID, uID.</summary>
        public void FilterUnitID(ushort uID) {
            this.theTransport.UnitID = uID;
            this.theTransport.LimitToUnitID = true; 
            // Picks the last view mode. An empty list leaves the selection as it is.
            if (this.theTransport.cmb_ViewMode.Items.Count > 0) {
                this.theTransport.cmb_ViewMode.SelectedIndex = this.theTransport.cmb_ViewMode.Items.Count - 1;
            }
            this.theTransport.NotifyPropertyChange("");
            this.DBGotoPage();
        }

        /// <summary>Used to show the latest Inventory info for a given UnitID, uID.</summary>
        public void ShowLatestRecordForUnitID(ushort uID) {
            Mouse.OverrideCursor = Cursors.Wait;
            this._theDataTable = new DataTable();
            this.SetDataTableEvents();
            // The latest record is the row with the highest ISBN for that UnitID. The count query
            // uses the same condition so that TotalRecs matches the rows shown.
            String theQuery = "SELECT * FROM INVENTORY WHERE " +
                "UnitID = " + uID.ToString() + " AND " +
                "ISBN = " + "(SELECT MAX(ISBN) FROM INVENTORY WHERE UnitID = " + uID.ToString() + ")";
            ListenDB.FillTableFromQuery(theQuery, _theDataTable);
            theTransport.TotalRecs = ListenDB.GetNumRecords("SELECT COUNT (*) FROM INVENTORY WHERE " +
                "UnitID = " + uID.ToString() + " AND " +
                "ISBN = " + "(SELECT MAX(ISBN) FROM INVENTORY WHERE UnitID = " + uID.ToString() + ")");
            Mouse.OverrideCursor = Cursors.Arrow;
            if (theDBTableName == "Inventory") {
                CheckOverdueUnits();
            }
            NotifyPropertyChange("");
        }


        //--The following implements the PropertyChanged Interface--
        /// <summary>Used for the PropertyChange Interface use NotifyPropertyChange()</summary>
        public event PropertyChangedEventHandler PropertyChanged;//PropertyChangedEventHandler is a delegate = void PropertyChangedEventHandler(object Sender, PropertyChangeventArgs e);

        /// <summary>Used to updated all bindings to this class. Modeled after PropertyChangedCallback()</summary>
        public void NotifyPropertyChange(String PropertyName) {
            // No handler is attached until a binding subscribes.
            if (this.PropertyChanged != null) {
                this.PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        //--The following are all of the bindings that are available via the Interface--
        /// <summary>Used to let the Collapse property of the "No Records found" label bind to a property.</summary>
        public Boolean NoRecsFound {
            get { return _NoRecsFound; }
            set { _NoRecsFound = value; NotifyPropertyChange("NoRecsFound"); }
        }
        private Boolean _NoRecsFound;

        /// <summary>This either inventoryGrid or the maintGrid DataGrid.</summary>
        public DataGrid theGrid {
            // Any table name other than "Inventory" gives the maintenance grid.
            get { if (this.theDBTableName == "Inventory") {
                    return theInventoryGrid;
                } else {
                    return theMaintGrid;
                }
                ;}
            set { iDSPLog.WriteLine("Error: theGrid.Set called in DBControl"); }
        }

        /// <summary>This is the current DataTable that is used to populate the maintGrid DataGrid.</summary>
        public DataTable TheDataTable {
            get {
                return _theDataTable;
            }
            set {
                NotifyPropertyChange("TheDataTable");
            }
        }

        //--The following are implementations of custom member functions that are not part of any interface--
        public void SetDataGridEditable(Boolean editable) {
            theGrid.IsReadOnly = !editable;
        }

        /// <summary>This is required for the Garbage Hack in MainPageInventory.xaml.cs</summary>
        public void ColumnHider() {
            for (int x = 0; x < theGrid.Columns.Count(); x++) { theGrid.Columns[x].Visibility = Visibility.Visible; }
        }

        // This event occurs when a new column is created. By default, a new
        // column is created for each public property in the bound data source
        // and for each table in the bound list.
        private void theGrid_AutoGeneratingColumn(object sender,
           DataGridAutoGeneratingColumnEventArgs e) {
            Collection<String> ListenFields;
            if (this.theDBTableName == "Inventory") {
                // Every Inventory column is read-only; in Maintenance only MaintLog can be edited.
                e.Column.IsReadOnly = true;
                switch (this.theTransport.CurViewMode) {
                    case "Checked In":
                        ListenFields = new Collection<String> { "UnitID", "Battery", "Status", "InDate", "Model" };
                        break;
                    case "Out For Service":
                        ListenFields = new Collection<String> { "UnitID", "Battery", "Status", "OutDate", "Model" };
                        break;
                    default:
                        ListenFields = new Collection<String> { "UnitID", "RetByDate", "Battery", "Status", "InDate", "OutDate", "Model" };
                        break;
                }
            } else { //This is the Maintenance Database
                ListenFields = new Collection<String> {
                    "UnitID", "Battery", "Model", "Firmware", "LogDate", "MaintLog"
                };
                e.Column.IsReadOnly = true;
                if (e.Column.Header.ToString() == "MaintLog") {
                    e.Column.IsReadOnly = false;
                }
            }
            //This can be used to limit the number of fields that are made available to the user
            if (!this.theTransport.ShowAll) {
                if (!(ListenFields.Contains(e.Column.Header.ToString()))) {
                    e.Cancel = true;
                } else { e.Cancel = false; }
            }
            else {
                if (this.theDBTableName == "Inventory") {
                    switch (e.Column.Header.ToString()) {
                        //These are going to be ignored for now
                        case "PhotoID":
                        case "Compress":
                        case "VCheckOut":
                        case "ChanMatrix":
                            e.Cancel = true;
                            break;
                    }
                }
            }
            //These need to remain hidden irrespective of above
            if (e.Column.Header.ToString() == "ISBN") {
                e.Cancel = true;
            }
            if (e.Column.Header.ToString() == "tag") {
                e.Cancel = true;
            }

            //Format the DateTime stuff
            if (e.PropertyType == typeof(System.DateTime)) {
                DataGridTextColumn textColumn = e.Column as DataGridTextColumn;
                if (textColumn != null) {
                    // HH gives 24-hour time, so 14:05 and 02:05 stay apart without an AM/PM marker.
                    textColumn.Binding.StringFormat = "{0:MM-dd-yy HH:mm}";
                }
            }
        }

        /// <summary>Adds a row based on the Listen App (lRec) passed in.
        /// This does not go into the Database--only into the belly of the DataTable.</summary>
        public void AddRecord(CyvoVo lRec) {
            //First  Figure out Whch DB to add to
            DataRow theRow;
            // The table name picks which row layout CyvoVo builds.
            if (this.theDBTableName == "Inventory") {
                theRow = lRec.MakeUserRow(this._theDataTable);
            } else {
                theRow = lRec.MakeMaintRow(this._theDataTable);
            }
            // MakeUserRow gives null when the record could not be filled; it has logged why.
            if (theRow == null) {
                return;
            }
            _theDataTable.Rows.Add(theRow);
            // The new row is written first, and then the page is reloaded from the database.
            DBC_UpdateDB();
            DBGotoPage();
        }

        /// <summary>This goes to the current page. This should be called whenever the
        /// DataBase is fundamentally changed as in a new query is needed.</summary>
        public void DBGotoPage() {
            Mouse.OverrideCursor = Cursors.Wait;
            // A new DataTable object is what makes the binding refresh once
            // NotifyPropertyChange("") runs below. An empty name tells WPF that every property
            // changed.
            this._theDataTable = new DataTable(); //Need to do this or the grid will NOT update

            // Handlers belong to the table object, so each new table needs them attached again.
            this.SetDataTableEvents();

            theTransport.SetQuery();

            String theQuery = this.theTransport._theQuery; //This is the actual query that gets the data
            // On a failed read the new table is never announced, so the grid keeps showing the
            // previous rows, and TotalRecs and NoRecsFound keep their old values.
            if (ListenDB.FillTableFromQuery(theQuery, _theDataTable)) {
                theTransport.TotalRecs = this.ListenDB.GetNumRecords(theTransport._CountQuery);
                this.NoRecsFound = theTransport.TotalRecs == 0 ? true : false;
            }
            else {
                MessageBox.Show("Unable to read Inventory database.\r\n If the database is in a network folder,\r\n please make sure is is accessible from this computer.",
                    "Inventory Read Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Mouse.OverrideCursor = Cursors.Arrow; return;
            }
            Mouse.OverrideCursor = Cursors.Arrow;
            if (this.theDBTableName == "Inventory") {
                CheckOverdueUnits();
            }
            NotifyPropertyChange("");
        }

        public void DBC_UpdateDB() {
            // Cleared first so a pending CurrentCellChanged does not write the same edit a second
            // time.
            bCellEditEnded = false;//In theGrid_RowEditEnding(), stop from accidently double-SQL-ing
            // Two tries. If both fail, the parent window is not refreshed and no change is raised.
            if (!ListenDB.UpdateDB(_theDataTable, theDBTableName)) {
                iDSPLog.WriteLine("DBC_UpdateDB() Trying Second Time");
                if (!ListenDB.UpdateDB(_theDataTable, theDBTableName)) { return; } //Try a second time
            }
            if (this.theDBTableName == "Inventory") {
                parentWin.GetAllUnitIDsFromDB();
                parentWin.UpdateCheckOuts();
            } else { //This is the Maintenance Table
                parentWin.UpdateListeners();
            }
            iDSPLog.WriteLine("DataBase Updated Successfully");
            NotifyPropertyChange("");
        }

        private void SetDataTableEvents() {
            //Set up some events
            _theDataTable.RowChanged += new DataRowChangeEventHandler(Row_Changed);
            _theDataTable.RowChanging += new DataRowChangeEventHandler(Row_Changing);
            _theDataTable.RowDeleted += new DataRowChangeEventHandler(Row_Deleted);
            _theDataTable.RowDeleting += new DataRowChangeEventHandler(Row_Deleting);
            _theDataTable.ColumnChanged += new DataColumnChangeEventHandler(Column_Changed);
            _theDataTable.ColumnChanging += new DataColumnChangeEventHandler(Column_Changing);
            _theDataTable.TableNewRow += new DataTableNewRowEventHandler(Table_NewRow);
            _theDataTable.TableCleared += new DataTableClearEventHandler(Table_Cleared);
            _theDataTable.TableClearing += new DataTableClearEventHandler(Table_Clearing);
        }

        //========EVENTS That Need Handlers When Used With A DataTable
        void Row_Changed(object sender, DataRowChangeEventArgs e) {
        }
        void Row_Changing(object sender, DataRowChangeEventArgs e) {
        }
        void Row_Deleted(object sender, DataRowChangeEventArgs e) {
            // Removing a row from the table writes the whole table back.
            DBC_UpdateDB();
        }
        void Row_Deleting(object sender, DataRowChangeEventArgs e) {
        }
        void Column_Changed(object sender, DataColumnChangeEventArgs e) {
        }
        void Column_Changing(object sender, DataColumnChangeEventArgs e) {
        }
        void Table_NewRow(object sender, DataTableNewRowEventArgs e) {
        }
        void Table_Cleared(object sender, DataTableClearEventArgs e) {
        }
        void Table_Clearing(object sender, DataTableClearEventArgs e) {
        }

        private void theGrid_RowRightClick(object sender, RoutedEventArgs e) {
            var row = (DataGridRow)sender;
            // Right-click shows or hides the row details. Only the maintenance grid has a details
            // template, the MaintLog editor.
            row.DetailsVisibility = row.DetailsVisibility == System.Windows.Visibility.Collapsed
                                  ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private void theGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        }

        private void theGrid_RowDoubleClick(object sender, RoutedEventArgs e) {
            var row = (DataGridRow)sender;
            row.DetailsVisibility = row.DetailsVisibility == System.Windows.Visibility.Collapsed
                                  ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private void theGrid_CurrentCellChanged(object sender, EventArgs e) {
            // CellEditEnding runs before the edited value reaches the DataRow. The write therefore
            // waits until the current cell moves, and CommitEdit must come before DBC_UpdateDB so
            // the new value is in the table.
            if (bCellEditEnded) {
                DataGrid grid = sender as DataGrid;
                grid.CommitEdit();
                this.DBC_UpdateDB();
                this.DBGotoPage();
                bCellEditEnded = false;
            }
        }

        private void theGrid_BeginEdit(object sender, DataGridBeginningEditEventArgs e) {
        }

        private void theGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) {
            // Only sets the flag; the database write happens in theGrid_CurrentCellChanged.
            bCellEditEnded = true;
        }

        private void theGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            DataGrid grid = (DataGrid)sender;
            if (System.Windows.Input.Key.Delete == e.Key) {
                // Without maintenance rights the key is swallowed, so the grid deletes nothing.
                if (!this.parentWin.AllowMaint) { e.Handled = true; return; }
                // In this view the Delete key goes on to the DataGrid, which removes the selected
                // row from the DataTable; Row_Deleted then writes that change to the database.
                if (this.theTransport.FilterTypeName == "All Entries") {
                    //This is the individual row DBase view....
                    if (MessageBox.Show("Do you really want to delete this individual record? Yes/No", "Confirm Record Deletion",
                                        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) {
                        e.Handled = false;
                        return;
                    } else { e.Handled = true; return; }
                }
                else {
                    // In every other view a Yes removes the whole unit by UnitID through ListenDB,
                    // and the key is always marked handled, so the grid never removes the row
                    // itself.
                    if (MessageBox.Show("Do you really want to delete this unit from the inventory? Yes/No", "Confirm Remove Unit From Inventory",
                                        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) {
                        DataRowView theRow = grid.SelectedItem as DataRowView;
                        if (theRow != null) {
                            // UnitID must convert to a value from 0 to 65535; a DBNull or
                            // out-of-range value makes Convert throw here.
                            UInt16 uID = Convert.ToUInt16(theRow.Row["UnitID"]);
                            ListenDB.DeleteUnitFromDB_ViaUnitID(uID);
                            this.parentWin.RefreshAllDBViews();
                        }
                        else { iDSPLog.WriteLine("theRow == null in theGrid_PreviewKeyDown()"); }
                    }
                    e.Handled = true; return;
                }
            }
        }

        private void tb_MaintLogLostFocus(object sender, RoutedEventArgs e) {
            DBC_UpdateDB();
            DBGotoPage();
            // DBC_UpdateDB calls UpdateListeners only after a successful write; this call runs
            // either way.
            this.parentWin.UpdateListeners(); //In case firmware changed
        }

        /// <summary>This loops through all the Listens listed and marks Overdue Listens.</summary>
        public void CheckOverdueUnits() {
            int numUpdated = 0; //To see if another DB update is required
            // Deleted rows are skipped because reading a field of a deleted DataRow throws. Every
            // "OUT" row needs a DateTime in RetByDate; a DBNull would make the cast throw.
            foreach (DataRow theRow in this.TheDataTable.Rows) {
                if (theRow.RowState != DataRowState.Deleted) {
                    if (theRow["Status"].ToString() == "OUT") {
                        DateTime curRetByDate = (DateTime)theRow["RetByDate"];
                        if (DateTime.Now > curRetByDate) {
                            theRow["Status"] = "OVD";
                            numUpdated++;
                        }
                    } 
                }
            }
            // The table is written back only when a row changed, and with two tries. A failure is
            // only logged, and the rows still read "OVD" locally. This goes straight to ListenDB,
            // so the parent window is not refreshed as it is in DBC_UpdateDB.
            if (numUpdated > 0) {
                iDSPLog.WriteLine("UPDATING " + numUpdated.ToString() + " Units to OVERDUE");
                if (!ListenDB.UpdateDB(_theDataTable, theDBTableName)) {
                    iDSPLog.WriteLine("DBControl.CheckOverdueUnits: Unable to update the DB through theAdaptor. Failed First Try");
                    if (!ListenDB.UpdateDB(_theDataTable, theDBTableName)) {
                        iDSPLog.WriteLine("DBControl.CheckOverdueUnits: Unable to update the DB through theAdaptor. Failed Second Try");
                    }
                }
                NotifyPropertyChange("");
            }
        }

        /// <summary>Raised when the view needs to be refreshed.</summary>
        public event EventHandler NeedViewUpdate;

        protected virtual void OnNeedViewUpdate() {
            // Skipped when nothing has subscribed.
            if (NeedViewUpdate != null) {
                NeedViewUpdate(this, EventArgs.Empty);
            }
        }

    }
}
