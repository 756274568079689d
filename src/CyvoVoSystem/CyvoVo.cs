/*
 * Holds one unit's device settings, checkout state and borrower details in public fields, and
 * turns them into DataRows for a user table and a maintenance log table. The constructor and
 * SetDefaults give the checkout and borrower fields starting values; device readings are not
 * touched there. MakeUserRow flattens the object into one row. It packs the channel matrix with
 * BinaryFormatter and the photo as JPEG bytes. DeSerialize reverses the matrix packing through a
 * binder that limits which types are read back. CopyCheckOutData moves only the checkout and
 * borrower fields between two instances.
 */
using System;
using System.IO;
using System.CodeDom.Compiler;
using System.Data;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Forms;


using System.Windows.Markup;

namespace CyvoVoSystem
{
    [Serializable()]
    public class CyvoVo
    {
        public Int32 _ISBN;
        public Int32 _tag;      // temporary user id tag for unavailable hearing aids
        public UInt16 _UnitID;        // permanent database serial number
        public String _Model;
        public String _Serial;              // Device.SerialNo().ToString();
        public Int16 _Battery;               // Device.BatteryVoltage()
        public String _Firmware;          // Device.FirmwareRev.ToString();
        public String _PairedDSPVer;   // paired DSP Image Rev
        public String _CurDSPVer;   // Current DSP Image Rev
        public String _ChanName;            // Device.ChannelName;
        public String _AutoPower;
        public String _JackSense;
        public String _ExpMode;
        public String _LButton;
        public String _IRSeek;
        public UInt16 _ChanNum;               // Device.ChanNum
        public UInt16 _Squelch;               // Device.Squelch;
        public String _SQuiet;
        public String _LowCut;
        public String _Bandwidth;
        public UInt16 _LiteSense;
        public UInt16 _DefVolume;
        /// <summary>
        /// Stored in rows as a BinaryFormatter byte array by SerializeChanMatrix; a null table
        /// gives a null byte array.
        /// </summary>
        public DataTable _ChanMatrix;
        public UInt16 _AutoChans;
        public UInt16 _RSSI;      // Receiver.RSSI
        public UInt16 _BattCycles;
        public Byte _ChanLock;
        /// <summary>
        /// In the user row, 0 becomes "OFF" on IR models, and every non-IR model shows "N/A"
        /// whatever the value.
        /// </summary>
        public Byte _IRAutoOff;
        public Byte _Stereo;
        public Byte _NearField;
        public Byte _HumFreq;
        public DateTime _InDate;       // date of service, creation AND 1st Check IN
        public DateTime _OutDate;      // date of checkOut
        public DateTime _RetDate;      // date to be returned
        public string _Status;     // "OUT/IN/MAINT/BAD_BATT/OPEN/REPAIR/etc
        public bool _VCheckOut;           // used to protect Unavailable Devices from sample overwrite
        public string _Service;
        /// <summary>
        /// Stored in rows as JPEG bytes from ImageToByte.
        /// </summary>
        public BitmapSource _PhotoID;
        public String _UserFirstName;
        public String _UserLastName;
        public String _UserAddr;
        public String _UserCity;
        public String _UserState;
        public String _UserZip;
        public String _UserPhone;
        public String _UserID;
        public String _MaintLog;


        /// <summary>
        /// _Model is still null when the constructor runs, so SetDefaults always sets it to "NO
        /// MODEL" here.
        /// </summary>
        public CyvoVo()
        {
            SetDefaults(_Model);
        }

        /// <summary>
        /// Any column missing from theTable or a value of the wrong type is logged and stops
        /// filling; null is then returned, so no partly filled row is stored. A returned row is
        /// not yet added to the table.
        /// </summary>
        public DataRow MakeUserRow(DataTable theTable)
        {
            DataRow dr = theTable.NewRow();

            try
            {
                dr["UnitID"] = _UnitID;
                dr["Model"] = _Model;
                dr["Serial"] = _Serial;
                dr["Battery"] = _Battery;
                dr["Firmware"] = _Firmware;
                // The DSPVer column takes the paired image revision; _CurDSPVer is not written to
                // the row.
                dr["DSPVer"] = _PairedDSPVer;
                dr["ChanName"] = _ChanName;
                dr["AutoPower"] = _AutoPower;
                dr["JackSense"] = _JackSense;
                dr["ExpMode"] = _ExpMode;
                dr["LButton"] = _LButton;
                dr["IRSeek"] = _IRSeek;
                dr["ChanNum"] = _ChanNum;
                dr["SQuiet"] = _SQuiet;
                dr["Squelch"] = _Squelch;
                dr["RSSI"] = _RSSI;
                dr["BattCycles"] = _BattCycles;
                dr["ChanLock"] = _ChanLock;
                dr["LowCut"] = _LowCut;
                dr["Bandwidth"] = _Bandwidth;
                dr["Stereo"] = _Stereo;
                dr["LiteSense"] = _LiteSense;
                dr["ChanMatrix"] = SerializeChanMatrix(_ChanMatrix);
                dr["AutoChans"] = _AutoChans;

                // The volume cell gets whatever DefaultVolConverter returns for the raw level, not
                // the number itself. The converter is called as a binding converter with no target
                // type, parameter or culture.
                var volConverter = new ZalleRia.DefaultVolConverter();
                dr["DefVolume"] = volConverter.Convert(_DefVolume, null, null, null);

                // showing "N/A" for non-IR -- no reason for it to Exist here at all
                if (_Model.Contains("IR"))
                {
                    // Contains is an ordinal, case-sensitive match, so only model names holding
                    // uppercase "IR" reach here. A level of 0 is shown as "OFF", and any other
                    // value, e.g. 5, goes in as the byte.
                    if (_IRAutoOff == 0)
                    {
                        dr["IRAutoOff"] = "OFF";
                    }
                    else
                    {
                        dr["IRAutoOff"] = _IRAutoOff;
                    }
                }
                else
                {
                    dr["IRAutoOff"] = "N/A";
                }
                
                dr["NearField"] = _NearField;
                dr["HumFreq"] = _HumFreq;
                dr["InDate"] = _InDate;
                dr["OutDate"] = _OutDate;
                dr["RetByDate"] = _RetDate;
                dr["VCheckOut"] = _VCheckOut;
                dr["Status"] = _Status;

                dr["Service"] = _Service;
                dr["UserFirstName"] = _UserFirstName;
                dr["UserLastName"] = _UserLastName;
                dr["UserAddr"] = _UserAddr;
                dr["UserCity"] = _UserCity;
                dr["UserState"] = _UserState;
                dr["UserZip"] = _UserZip;
                dr["UserID"] = _UserID;
                dr["UserPhone"] = _UserPhone;
                // ImageToByte returns null for an unsupported bitmap format, so the row is still
                // produced, just without photo bytes.
                dr["PhotoID"] = ImageToByte(_PhotoID);
                dr["MaintLog"] = _MaintLog;
                // The venue is read from application settings at the moment the row is built, not
                // from a field of this object.
                dr["VenueName"] = ZalleRia.Properties.Settings.Default.VenueName;
            }
            catch (SystemException e)
            {
                ZalleRia.iDSPLog.WriteLine("CyvoVoSystem.MakeRow() Error :\r\n" + e.Message);
                return (null);
            }

            return (dr);
        }

        /// <summary>
        /// A null matrix yields null. Otherwise the whole DataTable, schema included, is written
        /// with BinaryFormatter and the stream's contents are returned as a new array.
        /// </summary>
        private Byte[] SerializeChanMatrix(DataTable chMtrx)
        {
            if (chMtrx == null)
            {
                return (null);
            }
            MemoryStream ms = new MemoryStream();
                                   
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new
                       System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

            // Serialize the chanMatrix DataTable.
            bf.Serialize(ms, chMtrx);

            // Get the byte array that contains serialized data.
            System.Byte[] array = ms.ToArray();

            ms.Close();
            return (array);
        }

        /// <summary>
        /// Reverses SerializeChanMatrix: the bytes go into a fresh stream and are read back as a
        /// DataTable, with ChanMatrixBinder deciding which types may be created.
        /// </summary>
        private DataTable DeSerialize(Byte[] inArray)
        {
            MemoryStream ms = new MemoryStream();

            // Write leaves the position at the end, so the seek below is needed or Deserialize
            // would start with no data to read.
            ms.Write(inArray, 0, inArray.Length);

            // Reset the position in the memory stream.
            ms.Seek(0, System.IO.SeekOrigin.Begin);

            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new
                                      System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            // With the binder set before Deserialize, every type named in the stream passes
            // through BindToType, and a rejected one ends the call with SerializationException.
            bf.Binder = new ChanMatrixBinder();

            // Deserialize the chanMatrix DataTable.
            return ((System.Data.DataTable)bf.Deserialize(ms));
        }

        // Only lets the types of a serialized DataTable through.
        private sealed class ChanMatrixBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Passing false makes an unknown name give null rather than throw a load error,
                // and null then falls through to the SerializationException below.
                Type t = Type.GetType(typeName + ", " + assemblyName, false);
                // Accepted: any type from the assembly that defines DataTable, plus primitives,
                // string, DateTime, decimal and DBNull. For example, a System.Data type passes,
                // while a type from this program's own assembly does not.
                if (t != null &&
                    (t.Assembly == typeof(DataTable).Assembly || t.IsPrimitive || t == typeof(string) ||
                     t == typeof(DateTime) || t == typeof(decimal) || t == typeof(DBNull)))
                {
                    return t;
                }
                throw new SerializationException("Unexpected type in channel matrix data: " + typeName);
            }
        }
             
        ///////  Maintenance Table build  /////
        public DataRow MakeMaintRow(DataTable theTable)
        {
            // Unlike MakeUserRow there is no catch here, so a missing column or mismatched value
            // type throws to the caller.
            DataRow dr = theTable.NewRow();

            dr["UnitID"] = this._UnitID;
            dr["Status"] = this._Status;
            dr["Model"] = this._Model;
            dr["Serial"] = this._Serial;
            dr["Battery"] = this._Battery;
            dr["Firmware"] = this._Firmware;
            dr["DSPVer"] = this._PairedDSPVer;
            dr["MaintLog"] = this._MaintLog;
            // The log date is the time the row is built.
            dr["LogDate"] = DateTime.Now;

            return(dr);
        }

        /// <summary>
        /// Resets configuration, checkout and borrower fields. Serial, battery, firmware, DSP
        /// versions, jack sense, RSSI, channel lock, channel matrix, auto channels, IR auto-off,
        /// near field, hum frequency, service, the check-out protection flag and the maintenance
        /// log keep their current values.
        /// </summary>
        public void SetDefaults(String model)
        {
            // Null or empty becomes "NO MODEL"; both SetDefaults("") and the constructor end with
            // that value.
            if (model == null || model == "")
            {
                _Model = "NO MODEL";
            }
            else
            {
                _Model = model;
            }
            _ChanName = "";
            _ChanNum = 0;
            _Squelch = 3;
            _AutoPower = "ON";
            _ExpMode = "ON";
            _IRSeek = "OFF";
            _LowCut = "OFF";
            _Bandwidth = "IEC 60118-4";
            _SQuiet = "OFF"; 
            _LiteSense = 0;
            _Stereo = 0;
            _DefVolume = 4;
            _LButton = "Channel";
            // MinValue marks the in and out dates as unset, while the return date starts at the
            // current time.
            _InDate = DateTime.MinValue;
            _OutDate = DateTime.MinValue;
            _RetDate = DateTime.Now;
            _Status = "OPEN";
            _UserFirstName = "";
            _UserLastName = "";
            _UserAddr = "";
            _UserCity = "";
            _UserState = "";
            _UserZip = "";
            _UserPhone = "";
            _UserID = "";
            _PhotoID = ImageGet.ImageGet.TheImage;
        }

        /// <summary>
        /// Encodes a single JPEG frame, so the stored bytes are lossy rather than the source
        /// pixels.
        /// </summary>
        public byte[] ImageToByte(BitmapSource bmp)  // Convert Bitamp to Byte Array (for DataTable Insert)
        {
            JpegBitmapEncoder encode = new JpegBitmapEncoder();
            BitmapFrame frame = null;

            try
            {
                // Only NotSupportedException is handled here. Other failures propagate to the
                // caller; MakeUserRow's catch turns SystemException types into a null row.
                frame = BitmapFrame.Create(bmp);
            }
            catch (NotSupportedException ex)
            {
                ZalleRia.iDSPLog.WriteLine(String.Format("Image File Format Not supported in \nImageToByte call\nError:" + ex));
                // No photo bytes; the PhotoID cell stays empty.
                return null;
            }
            encode.Frames.Add(frame);
            MemoryStream memory = new MemoryStream();
            encode.Save(memory);
            return memory.ToArray();
        }

        /// <summary>
        /// Transfers checkout state and borrower identity from CopyFrom, leaving this unit's model,
        /// readings and settings untouched. The photo becomes the same BitmapSource reference, not
        /// a copy.
        /// </summary>
        public void CopyCheckOutData(CyvoVo CopyFrom)
        {
            _InDate = CopyFrom._InDate;
            _OutDate = CopyFrom._OutDate;
            _RetDate = CopyFrom._RetDate;
            _Status = CopyFrom._Status;
            _UserFirstName = CopyFrom._UserFirstName;
            _UserLastName = CopyFrom._UserLastName;
            _UserAddr = CopyFrom._UserAddr;
            _UserCity = CopyFrom._UserCity;
            _UserState = CopyFrom._UserState;
            _UserZip = CopyFrom._UserZip;
            _UserPhone = CopyFrom._UserPhone;
            _UserID = CopyFrom._UserID;
            _PhotoID = CopyFrom._PhotoID;
            _VCheckOut = CopyFrom._VCheckOut;
            _Service = CopyFrom._Service;
        }
    }
}
