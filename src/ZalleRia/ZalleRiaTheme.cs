/*
 * Copies a fixed set of color values between the application's default settings and an XML file.
 * Save first fills this object's public fields from the settings, then writes the object out with
 * XmlSerializer. Load reads a file into a new object, hands it back through the ref parameter, and
 * writes its fields back into the settings. Each field must be paired with the same setting in
 * both methods; UIControlSelectedColor pairs with the setting named UIControlSelected.
 */
using System.IO;
using System.Xml.Serialization;

namespace ZalleRia
{
    /// <summary>
    /// XmlSerializer writes only public fields and needs the implicit public parameterless
    /// constructor, so both must stay for Save and Load to work.
    /// </summary>
    [System.Serializable]
    public class ZalleRiaTheme
    {
        /// <summary>
        /// Each field becomes an XML element named after it, so renaming a field changes the file
        /// format, and older files would leave that field at its default.
        /// </summary>
        public System.Windows.Media.Color UIMainBkgColor;
        public System.Windows.Media.Color UIBkgColor;
        public System.Windows.Media.Color UIControlColor;
        public System.Windows.Media.Color UIControlFontColor;
        public System.Windows.Media.Color UIControlSelectedColor;
        public System.Windows.Media.Color UIControlSelectedFontColor;
        public System.Windows.Media.Color UIFontColor;
        public System.Windows.Media.Color UIGradientColor_A;
        public System.Windows.Media.Color UIGradientColor_B;
        public System.Windows.Media.Color UITextBoxBkgColor;
        public System.Windows.Media.Color UITextBoxFontColor;
        public System.Windows.Media.Color UIDBRowColorA;
        public System.Windows.Media.Color UIDBRowColorB;
        public System.Windows.Media.Color UIDBFontColorA;
        public System.Windows.Media.Color UIDBFontColorB;
        public System.Windows.Media.Color InColor;
        public System.Windows.Media.Color OutColor;
        public System.Windows.Media.Color UIBorderColor;

        public void Save(string filePath)
        {
            // What gets saved is the current settings, not whatever the fields held before,
            // because every field is overwritten first.
            InColor = Properties.Settings.Default.InColor;
            OutColor = Properties.Settings.Default.OutColor;
            UIBkgColor = Properties.Settings.Default.UIBkgColor;
            UIControlColor = Properties.Settings.Default.UIControlColor;
            UIControlFontColor = Properties.Settings.Default.UIControlFontColor;
            UIControlSelectedColor = Properties.Settings.Default.UIControlSelected;
            UIControlSelectedFontColor = Properties.Settings.Default.UIControlSelectedFontColor;
            UIDBRowColorA = Properties.Settings.Default.UIDBRowColorA;
            UIDBRowColorB = Properties.Settings.Default.UIDBRowColorB;
            UIFontColor = Properties.Settings.Default.UIFontColor;
            UIGradientColor_A = Properties.Settings.Default.UIGradientColor_A;
            UIGradientColor_B = Properties.Settings.Default.UIGradientColor_B;
            UIMainBkgColor = Properties.Settings.Default.UIMainBkgColor;
            UITextBoxBkgColor = Properties.Settings.Default.UITextBoxBkgColor;
            UITextBoxFontColor = Properties.Settings.Default.UITextBoxFontColor;
            UIBorderColor = Properties.Settings.Default.UIBorderColor;

            XmlSerializer serializer = new XmlSerializer(typeof(ZalleRiaTheme));
            // StreamWriter creates the file, or overwrites it if it already exists.
            TextWriter textWriter = new StreamWriter(filePath);
            serializer.Serialize(textWriter, this);
            textWriter.Close();
        }

        public bool Load(ref ZalleRiaTheme lTheme, string filePath)
        {
            // A missing file returns false and leaves both lTheme and the settings unchanged;
            // malformed XML instead surfaces as an exception from Deserialize.
            if (!File.Exists(filePath)) return false;

            XmlSerializer deserializer = new XmlSerializer(typeof(ZalleRiaTheme));
            using (TextReader textReader = new StreamReader(filePath))
            {
                // The deserialized object replaces the caller's reference; this instance is not
                // modified.
                lTheme = (ZalleRiaTheme)deserializer.Deserialize(textReader);
            }

            // The settings change only in memory here; this method never calls the settings' Save,
            // so they are not persisted.
            Properties.Settings.Default.InColor = lTheme.InColor;
            Properties.Settings.Default.OutColor = lTheme.OutColor;
            Properties.Settings.Default.UIBkgColor = lTheme.UIBkgColor;
            Properties.Settings.Default.UIControlColor = lTheme.UIControlColor;
            Properties.Settings.Default.UIControlFontColor = lTheme.UIControlFontColor;
            Properties.Settings.Default.UIControlSelected = lTheme.UIControlSelectedColor;
            Properties.Settings.Default.UIControlSelectedFontColor = lTheme.UIControlSelectedFontColor;
            Properties.Settings.Default.UIDBRowColorA = lTheme.UIDBRowColorA;
            Properties.Settings.Default.UIDBRowColorB = lTheme.UIDBRowColorB;
            Properties.Settings.Default.UIFontColor = lTheme.UIFontColor;
            Properties.Settings.Default.UIGradientColor_A = lTheme.UIGradientColor_A;
            Properties.Settings.Default.UIGradientColor_B = lTheme.UIGradientColor_B;
            Properties.Settings.Default.UIMainBkgColor = lTheme.UIMainBkgColor;
            Properties.Settings.Default.UITextBoxBkgColor = lTheme.UITextBoxBkgColor;
            Properties.Settings.Default.UITextBoxFontColor = lTheme.UITextBoxFontColor;
            Properties.Settings.Default.UIBorderColor = lTheme.UIBorderColor;

            // True means the file was read and every color was copied into the settings.
            return true;
        }
    }
}
