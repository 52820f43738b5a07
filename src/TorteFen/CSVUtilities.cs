using System.Text;

namespace TorteFen
{
    /// <summary>
    /// struct defines export settings options
    /// </summary>
    public struct CSVExportSettings
    {
        /// <summary>
        /// Each setting is stored as nullable so a default or parameterless instance of this struct
        /// still reports usable values: null means "never set" and each getter then supplies its
        /// fallback.
        /// </summary>
        private char? _ValuesDivider;
        private char? _DecimalChar;
        private char? _QuotingChar;
        private char? _RowHeaderStartChar;
        private bool? _AddRowHeader;
        private char? _HeaderValuesDivider;
        private Encoding _FileEncoding;
        private CSVExportValueQuotting? _QuottingBehavior;

        /// <summary>
        /// gets/sets the chr used for diviging values in a row
        /// </summary>
        public char ValuesDivider
        {
            get { return _ValuesDivider ?? ';'; }
            set { _ValuesDivider = value; }
        }

        /// <summary>
        /// gets/sets the dcimal chr used for floating point valeus
        /// </summary>
        public char DecimalSeparator
        {
            get { return _DecimalChar ?? '.'; }
            set { _DecimalChar = value; }
        }

        /// <summary>
        /// gets/sets the chr used for marking start and end of the quooted strings
        /// </summary>
        public char QuotingChar
        {
            get { return _QuotingChar ?? '"'; }
            set { _QuotingChar = value; }
        }

        /// <summary>
        /// gets/sets the chr used for header start
        /// </summary>
        public char? RowHeaderStartChar
        {
            get { return _RowHeaderStartChar ?? null; }
            set { _RowHeaderStartChar = value; }
        }

        /// <summary>
        /// gets/sets boolean value if the row header should be added
        /// </summary>
        public bool AddRowHeader
        {
            // Unset means true, so a default instance adds the row header unless it is turned off
            // explicitly.
            get { return _AddRowHeader ?? true; }
            set { _AddRowHeader = value; }
        }

        /// <summary>
        /// gets/sets chr used for dividing header name and value
        /// </summary>
        internal char HeaderValuesDivider
        {
            get { return _HeaderValuesDivider ?? ':'; }
            set { _HeaderValuesDivider = value; }
        }

        /// <summary>
        /// gets/sets encoding of the output file
        /// </summary>
        public Encoding FileEncoding
        {
            // Assigning null does not clear the encoding; the getter falls back to UTF-8 again.
            get { return _FileEncoding ?? Encoding.UTF8; }
            set { _FileEncoding = value; }
        }

        /// <summary>
        /// gets/sets quotinh behavior for the strings
        /// </summary>
        public CSVExportValueQuotting QuottingBehavior
        {
            // Unset falls back to the enum's zero value.
            get { return _QuottingBehavior ?? default(CSVExportValueQuotting); }
            set { _QuottingBehavior = value; }
        }
    }
}
