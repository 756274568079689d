/*
 * Builds the SQL for one page of a table's rows from the view mode, an optional UnitID limit and
 * the page number. SetUpTransport must run before any button or view-mode change, because they
 * call the DBControl it stores. SetQuery leaves its results in the two public query fields. The
 * navigation handlers clamp the page and then call DBGotoPage. Its setters notify with an empty
 * name, so bound derived texts such as PageText and FoundText refresh with them.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ZalleRia {
    /// <summary>
    /// The paging bar of a DBControl. It builds the page query and the count query for its table,
    /// view mode, unit limit and page, and each change makes the DBControl read the page again.
    /// </summary>
    public partial class DBTransport : UserControl, INotifyPropertyChanged {

        /// <summary>Each unit's latest Inventory row, the one with the highest ISBN of its UnitID.</summary>
        public const String LatestRows = "ISBN IN (SELECT MAX(ISBN) FROM Inventory GROUP BY UnitID)";
        /// <summary>The latest rows of the units that are out, overdue or not.</summary>
        public const String OutRows = LatestRows + " AND Status IN ('OUT', 'OVD')";

        private DBControl theDBControl;
        /// <summary>
        /// Both queries use this name as it stands.
        /// </summary>
        private String theTable;

        /// <summary>
        /// Both stay empty until SetQuery first runs.
        /// </summary>
        public String _theQuery = "";
        public String _CountQuery = "";

        public DBTransport() {
            InitializeComponent();
            // The XAML binds to this object's own properties, such as PageText and FoundText.
            DataContext = this;
        }

        /// <summary>Fills the view modes of tableName; "All Entries" stands last, as
        /// DBControl.FilterUnitID picks the last mode.</summary>
        public void SetUpTransport(DBControl dbc, String tableName) {
            theTable = tableName;
            if (tableName == "Inventory") {
                cmb_ViewMode.Items.Add("Current Inventory");
                cmb_ViewMode.Items.Add("Checked In");
                cmb_ViewMode.Items.Add("Out For Service");
            }
            cmb_ViewMode.Items.Add("All Entries");
            // The handler is attached only after this line, so picking the first mode loads no
            // page.
            cmb_ViewMode.SelectedIndex = 0;
            theDBControl = dbc;
            cmb_ViewMode.SelectionChanged += cmb_ViewMode_SelectionChanged;
        }

        //--The following implements the PropertyChanged Interface--
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChange(String PropertyName) {
            if (this.PropertyChanged != null) {
                this.PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        public int TotalRecs {
            get { return _TotalRecs; }
            // An empty property name tells WPF that every property changed, so NumPages, FoundText
            // and PageText are read again.
            set { _TotalRecs = value; NotifyPropertyChange(""); }
        }
        private int _TotalRecs;

        /// <summary>The page shown, from 0.</summary>
        public int CurPage {
            get { return _CurPage; }
            set { _CurPage = value; NotifyPropertyChange(""); }
        }
        private int _CurPage;

        /// <summary>
        /// At 0, SetQuery writes LIMIT 0 and no row is read, while NumPages still reports 1.
        /// </summary>
        public int RecsPerPage { get; set; }

        public ushort UnitID { get; set; }

        public Boolean LimitToUnitID {
            get { return _LimitToUnitID; }
            set { _LimitToUnitID = value; NotifyPropertyChange(""); }
        }
        private Boolean _LimitToUnitID;

        public Boolean ShowAll { get; set; }

        public String CurViewMode {
            get { return cmb_ViewMode.SelectedItem as String; }
        }

        public String FilterTypeName {
            get { return CurViewMode; }
        }

        public int NumPages {
            // Ceiling division: 45 records at 20 per page gives (45 + 19) / 20 = 3. With no
            // records it is 1, so the last page index stays 0.
            get { return RecsPerPage > 0 && TotalRecs > 0 ? (TotalRecs + RecsPerPage - 1) / RecsPerPage : 1; }
        }

        public String FoundText {
            get { return TotalRecs.ToString() + " " + Properties.Resources.inv_Trans_found; }
        }

        public String PageText {
            // CurPage counts from 0, so the first page shows as "Page 1".
            get { return "Page " + (CurPage + 1).ToString() + " " + Properties.Resources.inv_Trans_of + " " + NumPages.ToString(); }
        }

        /// <summary>Builds _theQuery for the current page and _CountQuery for all its rows.</summary>
        public void SetQuery() {
            String where = "";
            // "All Entries", and any table other than Inventory, match no case and leave where
            // empty, so every row is counted and paged.
            switch (CurViewMode) {
                case "Current Inventory":
                    where = LatestRows;
                    break;
                case "Checked In":
                    where = LatestRows + " AND Status = 'IN'";
                    break;
                case "Out For Service":
                    where = OutRows;
                    break;
            }
            // With "Checked In" and UnitID 7 this adds " AND UnitID = 7". With "All Entries" it
            // gives just "UnitID = 7".
            if (LimitToUnitID) {
                where += (where == "" ? "" : " AND ") + "UnitID = " + UnitID.ToString();
            }
            if (where != "") {
                where = " WHERE " + where;
            }
            // It has no ORDER BY or LIMIT, so it counts every matching row, not just one page.
            _CountQuery = "SELECT COUNT(*) FROM " + theTable + where;
            // Newest ISBN first. With 20 per page, CurPage 2 gives OFFSET 40, so rows 41 to 60 are
            // read.
            _theQuery = "SELECT * FROM " + theTable + where + " ORDER BY ISBN DESC LIMIT " +
                RecsPerPage.ToString() + " OFFSET " + (CurPage * RecsPerPage).ToString();
        }

        private void GotoPage(int page) {
            // The page is clamped to 0 through NumPages - 1. Prev on page 0 asks for -1 and stays
            // at 0, and Next on the last page stays there.
            CurPage = Math.Max(0, Math.Min(page, NumPages - 1));
            theDBControl.DBGotoPage();
        }

        private void btn_First_Click(object sender, RoutedEventArgs e) {
            GotoPage(0);
        }

        private void btn_Prev_Click(object sender, RoutedEventArgs e) {
            GotoPage(CurPage - 1);
        }

        private void btn_Next_Click(object sender, RoutedEventArgs e) {
            GotoPage(CurPage + 1);
        }

        private void btn_Last_Click(object sender, RoutedEventArgs e) {
            GotoPage(NumPages - 1);
        }

        private void cmb_ViewMode_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // A new mode gives a different set of rows, so paging restarts at the first page.
            GotoPage(0);
        }

        private void chk_ShowAll_Click(object sender, RoutedEventArgs e) {
            // The page stays the same; only the rows are read again.
            theDBControl.DBGotoPage();
        }

        private void btn_AllUnits_Click(object sender, RoutedEventArgs e) {
            // Dropping the limit removes the UnitID clause from the next SetQuery. The page count
            // is still based on the old TotalRecs, so page 0 is the only safe target.
            LimitToUnitID = false;
            GotoPage(0);
        }
    }
}
