#pragma warning disable 1591

namespace DalleLia {
    using System.Xml.Serialization;
    
    
    /// <summary>
    /// The root element is expected to carry no namespace, so deserializing a document whose root
    /// has a namespace fails with an unexpected-element error. AnonymousType marks the type as
    /// having no named schema type of its own.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class SHOUTCASTSERVER {
        
        /// <summary>
        /// Numeric fields are parsed as 64-bit integers during deserialization. An element missing
        /// from the XML leaves the field at 0. Text that is not a whole number, such as an empty
        /// element or 12.5, makes deserialization fail rather than falling back to a default.
        /// </summary>
        private long cURRENTLISTENERSField;
        
        private long pEAKLISTENERSField;
        
        private long mAXLISTENERSField;
        
        private long uNIQUELISTENERSField;
        
        private long aVERAGETIMEField;
        
        /// <summary>
        /// String fields stay null when their element is missing. An empty element gives an empty
        /// string instead.
        /// </summary>
        private string sERVERGENREField;
        
        /// <summary>
        /// These are typed as object, so the serializer does not turn their content into text. Code
        /// reading them has to inspect the returned object rather than treat it as a string, and
        /// they stay null when the element is absent.
        /// </summary>
        private object sERVERGENRE2Field;
        
        private object sERVERGENRE3Field;
        
        private object sERVERGENRE4Field;
        
        private object sERVERGENRE5Field;
        
        private string sERVERURLField;
        
        private string sERVERTITLEField;

        private string sONGTITLEField;

        private long sTREAMHITSField;

        private long sTREAMSTATUSField;

        private long bACKUPSTATUSField;

        private long sTREAMLISTEDField;

        private long sTREAMLISTEDERRORField;

        private string sTREAMPATHField;

        private long sTREAMUPTIMEField;

        private long bITRATEField;

        private long sAMPLERATEField;

        private string cONTENTField;

        private string vERSIONField;

        /// <summary>
        /// Each property passes straight through to its backing field with no validation. Negative
        /// or inconsistent counts, for example a current count above the peak, are kept exactly as
        /// received.
        /// </summary>
        public long CURRENTLISTENERS {
            get {
                return this.cURRENTLISTENERSField;
            }
            set {
                this.cURRENTLISTENERSField = value;
            }
        }
        
        public long PEAKLISTENERS {
            get {
                return this.pEAKLISTENERSField;
            }
            set {
                this.pEAKLISTENERSField = value;
            }
        }
        
        public long MAXLISTENERS {
            get {
                return this.mAXLISTENERSField;
            }
            set {
                this.mAXLISTENERSField = value;
            }
        }
        
        public long UNIQUELISTENERS {
            get {
                return this.uNIQUELISTENERSField;
            }
            set {
                this.uNIQUELISTENERSField = value;
            }
        }
        
        public long AVERAGETIME {
            get {
                return this.aVERAGETIMEField;
            }
            set {
                this.aVERAGETIMEField = value;
            }
        }
        
        public string SERVERGENRE {
            get {
                return this.sERVERGENREField;
            }
            set {
                this.sERVERGENREField = value;
            }
        }
        
        public object SERVERGENRE2 {
            get {
                return this.sERVERGENRE2Field;
            }
            set {
                this.sERVERGENRE2Field = value;
            }
        }
        
        public object SERVERGENRE3 {
            get {
                return this.sERVERGENRE3Field;
            }
            set {
                this.sERVERGENRE3Field = value;
            }
        }
        
        public object SERVERGENRE4 {
            get {
                return this.sERVERGENRE4Field;
            }
            set {
                this.sERVERGENRE4Field = value;
            }
        }
        
        public object SERVERGENRE5 {
            get {
                return this.sERVERGENRE5Field;
            }
            set {
                this.sERVERGENRE5Field = value;
            }
        }
        
        public string SERVERURL {
            get {
                return this.sERVERURLField;
            }
            set {
                this.sERVERURLField = value;
            }
        }
        
        public string SERVERTITLE {
            get {
                return this.sERVERTITLEField;
            }
            set {
                this.sERVERTITLEField = value;
            }
        }
        
        public string SONGTITLE {
            get {
                return this.sONGTITLEField;
            }
            set {
                this.sONGTITLEField = value;
            }
        }
        
        public long STREAMHITS {
            get {
                return this.sTREAMHITSField;
            }
            set {
                this.sTREAMHITSField = value;
            }
        }
        
        public long STREAMSTATUS {
            get {
                return this.sTREAMSTATUSField;
            }
            set {
                this.sTREAMSTATUSField = value;
            }
        }
        
        public long BACKUPSTATUS {
            get {
                return this.bACKUPSTATUSField;
            }
            set {
                this.bACKUPSTATUSField = value;
            }
        }
        
        public long STREAMLISTED {
            get {
                return this.sTREAMLISTEDField;
            }
            set {
                this.sTREAMLISTEDField = value;
            }
        }
        
        public long STREAMLISTEDERROR {
            get {
                return this.sTREAMLISTEDERRORField;
            }
            set {
                this.sTREAMLISTEDERRORField = value;
            }
        }
        
        public string STREAMPATH {
            get {
                return this.sTREAMPATHField;
            }
            set {
                this.sTREAMPATHField = value;
            }
        }
        
        public long STREAMUPTIME {
            get {
                return this.sTREAMUPTIMEField;
            }
            set {
                this.sTREAMUPTIMEField = value;
            }
        }
        
        /// <summary>
        /// For example, an element &lt;BITRATE&gt;128&lt;/BITRATE&gt; yields BITRATE = 128, and
        /// serializing that instance writes the same element back.
        /// </summary>
        public long BITRATE {
            get {
                return this.bITRATEField;
            }
            set {
                this.bITRATEField = value;
            }
        }
        
        public long SAMPLERATE {
            get {
                return this.sAMPLERATEField;
            }
            set {
                this.sAMPLERATEField = value;
            }
        }
        
        public string CONTENT {
            get {
                return this.cONTENTField;
            }
            set {
                this.cONTENTField = value;
            }
        }
        
        /// <summary>
        /// VERSION is plain text, so any ordering or comparison of versions is left to the caller.
        /// </summary>
        public string VERSION {
            get {
                return this.vERSIONField;
            }
            set {
                this.vERSIONField = value;
            }
        }
    }
}
