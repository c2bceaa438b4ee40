/*
 * Exposes types from an I/O assembly that is resolved at runtime through typed wrapper classes,
 * calling every library member by reflection. RawFile and ScanFilter each resolve their library
 * type and MethodInfo handles once, in LoadType, into static fields shared by all instances;
 * constructors and static entry points call LoadType first, so resolution happens lazily on first
 * use. A RawFile instance owns one library RawFile object and forwards each property and method to
 * it, turning enum arguments into int and wrapping returned filter objects in ScanFilter. While
 * DebugMsg.Collecting is set, each forwarded call also logs its arguments and result.
 */
namespace Brimerel.MethodEditor.Framework.Platform {
    using System;
    using System.Reflection;
    using System.Text;
    using System.Windows.Forms;

    /// <summary>
    /// Passed to the library as its int value, so each member's number must equal the corresponding
    /// library value.
    /// </summary>
    public enum OpenFlag {
        ReadOnly = 0,
    }

    /// <summary>
    /// Like OpenFlag, forwarded as an int, so the numeric values carry the meaning across the
    /// reflection boundary.
    /// </summary>
    public enum InstrumentType {
        MassSpec = 0,
    }

    /// <summary>
    /// Reflection proxy for the library's RawFile; after Dispose the wrapped object is null, so
    /// later instance calls through Invoke fail.
    /// </summary>
    public class RawFile : IDisposable {

        //= ReflectionSupport methods ======================================

        private static Assembly m_asm = null;
        /// <summary>
        /// These handles are static and filled in by LoadType; every RawFile instance reuses them
        /// instead of repeating the lookups.
        /// </summary>
        private static Type m_rawFileType = null;
        private static Type m_openFlagType = null;
        private static Type m_instrumentTypeType = null;

        /// <summary>
        /// GetMethod matches exact parameter types, so the array of the library's own chromatogram
        /// settings type is needed to find GetChromatogramData.
        /// </summary>
        private static Type m_chromatogramArrayType = null;

        private static MethodInfo m_methodDispose = null;

        private static MethodInfo m_methodGetFileName = null;
        private static MethodInfo m_methodGetIsError = null;
        private static MethodInfo m_methodGetIsThereMsData = null;
        private static MethodInfo m_methodGetInAcquisition = null;
        private static MethodInfo m_methodGetLowMass = null;
        private static MethodInfo m_methodGetHighMass = null;
        private static MethodInfo m_methodGetFirstSpectrum = null;

        private static MethodInfo m_methodOpen = null;
        private static MethodInfo m_methodClose = null;

        private static MethodInfo m_methodSelectInstrument = null;

        private static MethodInfo m_methodGetChromatogramData = null;

        private static MethodInfo m_methodGetAutoFilter = null;
        private static MethodInfo m_methodGetFilterForScanNumber = null;

        /// <summary>
        /// Resolves the library types and methods once. m_asm doubles as the "already loaded"
        /// marker, set only once every lookup has succeeded, so later calls return at once.
        /// </summary>
        internal static void LoadType() {
            if (m_asm == null) {
                // Kept in a local until every lookup succeeds, so a failed load leaves m_asm null
                // and the next call retries from scratch.
                Assembly asm = AssemblyHelper.IoAssembly;

                m_rawFileType = AssemblyHelper.GetAssemblyType(asm, AssemblyHelper.IoName + ".RawFile");
                m_openFlagType = AssemblyHelper.GetAssemblyType(asm, AssemblyHelper.IoName + ".OpenFlag");
                m_instrumentTypeType = AssemblyHelper.GetAssemblyType(asm, AssemblyHelper.IoName + ".InstrumentType");

                m_chromatogramArrayType = ChromatogramSettings.Type.MakeArrayType();

                m_rawFileType.GetMethods();

                // The empty type array selects the parameterless overload specifically.
                m_methodDispose = m_rawFileType.GetMethod("Dispose", new Type[] { });

                // Property getters are found by their accessor names; GetMethod by name alone
                // throws AmbiguousMatchException if the library overloads that name.
                m_methodGetFileName = m_rawFileType.GetMethod("get_FileName");
                m_methodGetIsError = m_rawFileType.GetMethod("get_IsError");
                m_methodGetIsThereMsData = m_rawFileType.GetMethod("get_IsThereMSData");
                m_methodGetInAcquisition = m_rawFileType.GetMethod("get_InAcquisition");
                m_methodGetLowMass = m_rawFileType.GetMethod("get_LowMass");
                m_methodGetHighMass = m_rawFileType.GetMethod("get_HighMass");
                m_methodGetFirstSpectrum = m_rawFileType.GetMethod("get_FirstSpectrum");

                // The second parameter type must be the library's OpenFlag type for the lookup to
                // match, even though Open below passes a plain int.
                m_methodOpen = m_rawFileType.GetMethod("Open", new Type[] { typeof(string), m_openFlagType });
                m_methodClose = m_rawFileType.GetMethod("Close", new Type[] { });

                m_methodSelectInstrument = m_rawFileType.GetMethod("SelectInstrument", new Type[] { m_instrumentTypeType, typeof(int) });

                m_methodGetChromatogramData = m_rawFileType.GetMethod("GetChromatogramData", new Type[] { m_chromatogramArrayType });

                m_methodGetAutoFilter = m_rawFileType.GetMethod("GetAutoFilter", new Type[] { });
                m_methodGetFilterForScanNumber = m_rawFileType.GetMethod("GetFilterForScanNumber", new Type[] { typeof(int) });

                // One missing member rejects the whole type, so a partly loaded state is never
                // marked as loaded.
                if (m_methodDispose == null ||
                    m_methodGetFileName == null ||
                    m_methodGetIsError == null ||
                    m_methodGetIsThereMsData == null ||
                    m_methodGetInAcquisition == null ||
                    m_methodGetLowMass == null ||
                    m_methodGetHighMass == null ||
                    m_methodGetFirstSpectrum == null ||
                    m_methodOpen == null ||
                    m_methodClose == null ||
                    m_methodSelectInstrument == null ||
                    m_methodGetChromatogramData == null ||
                    m_methodGetAutoFilter == null ||
                    m_methodGetFilterForScanNumber == null) {
                    throw new ReflectionTypeLoadException(new Type[] { }, new Exception[] { }, "Error loading all properties of RawFile from " + asm.GetName());
                }
                // Set last: this assignment is what makes later LoadType calls skip the lookups.
                m_asm = asm;
            }
        }

        /// <summary>
        /// Reading Type forces resolution, so callers can use it without calling LoadType
        /// themselves.
        /// </summary>
        internal static Type Type {
            get {
                LoadType();
                return m_rawFileType;
            }
        }

        //= State ==========================================================

        private object m_internalRawFile;

        //= CTOR & DTOR ====================================================

        public RawFile() {
            // Statics must be resolved before m_rawFileType can be used to build the instance
            // below.
            LoadType();

            if (DebugMsg.Collecting) DebugMsg.Msg("Creating RawFile()");

            // Uses the library type's parameterless constructor; the new object is owned by this
            // wrapper until Dispose.
            m_internalRawFile = AssemblyHelper.CreateAssemblyTypeObject(m_rawFileType, new Type[] { }, new object[] { });
        }

        /// <summary>
        /// Passes false, so the finalizer only drops the reference and never invokes the library's
        /// Dispose.
        /// </summary>
        ~RawFile() {
            Dispose(false);
        }

        /// <summary>
        /// The field is cleared before the library call, so a second Dispose finds null and does
        /// nothing; the library's Dispose runs only when disposeEvenManagedStuff is true.
        /// </summary>
        protected void Dispose(bool disposeEvenManagedStuff) {
            if (DebugMsg.Collecting) DebugMsg.Msg("RawFile.Dispose");

            object internalRawFile = m_internalRawFile;
            m_internalRawFile = null;

            if ((internalRawFile != null && m_methodDispose != null) && disposeEvenManagedStuff) {
                m_methodDispose.Invoke(internalRawFile, null);
            }
        }

        public virtual void Dispose() {
            Dispose(true);
            // Dispose has already run, so the finalizer would have nothing left to do.
            GC.SuppressFinalize(this);
        }

        //= Properties =====================================================

        public string FileName {
            get {
                // Unboxing cast: the value the library returns must be a string (or null), or this
                // throws InvalidCastException; the other properties follow the same pattern with
                // their own types.
                string result = (string)m_methodGetFileName.Invoke(m_internalRawFile, null);
                if (DebugMsg.Collecting) DebugMsg.Msg(string.Format("RawFile.FileName -> {0}", result));
                return result;
            }
        }

        public bool IsError {
            get {
                bool result = (bool)m_methodGetIsError.Invoke(m_internalRawFile, null);
                if (DebugMsg.Collecting) DebugMsg.Msg(string.Format("RawFile.IsError -> {0}", result));
                return result;
            }
        }

        public bool IsThereMSData {
            get {
                bool result = (bool)m_methodGetIsThereMsData.Invoke(m_internalRawFile, null);
                if (DebugMsg.Collecting) DebugMsg.Msg(string.Format("RawFile.IsThereMSData -> {0}", result));
                return result;
            }
        }

        public bool InAcquisition {
            get {
                bool result = (bool)m_methodGetInAcquisition.Invoke(m_internalRawFile, null);
                if (DebugMsg.Collecting) DebugMsg.Msg(string.Format("RawFile.InAcquisition -> {0}", result));
                return result;
            }
        }

        public double LowMass {
            get {
                double result = (double)m_methodGetLowMass.Invoke(m_internalRawFile, null);
                if (DebugMsg.Collecting) DebugMsg.Msg(string.Format("RawFile.LowMass -> {0}", result));
                return result;
            }
        }

        public double HighMass {
            get {
                double result = (double)m_methodGetHighMass.Invoke(m_internalRawFile, null);
                if (DebugMsg.Collecting) DebugMsg.Msg(string.Format("RawFile.HighMass -> {0}", result));
                return result;
            }
        }

        public int FirstSpectrum {
            get {
                int result = (int)m_methodGetFirstSpectrum.Invoke(m_internalRawFile, null);
                if (DebugMsg.Collecting) DebugMsg.Msg(string.Format("RawFile.FirstSpectrum -> {0}", result));
                return result;
            }
        }

        //= Utility methods ================================================

        public bool Open(string fileName, OpenFlag flag) {
            // The enum is cast to int before it crosses into the library call.
            bool result = (bool)m_methodOpen.Invoke(m_internalRawFile, new object[] { fileName, (int)flag });
            if (DebugMsg.Collecting) DebugMsg.Msg(string.Format("RawFile.Open({0}, {1}) -> {2}", fileName, flag, result));
            return result;
        }

        public void Close() {

            if (DebugMsg.Collecting) DebugMsg.Msg(string.Format("RawFile.Close()"));

            // Unlike Dispose, Close keeps the wrapped object, so this wrapper can be opened again.
            m_methodClose.Invoke(m_internalRawFile, null);
        }

        public bool SelectInstrument(InstrumentType type, int instrumentNumber) {
            bool result = (bool)m_methodSelectInstrument.Invoke(m_internalRawFile, new object[] { (int)type, instrumentNumber});
            if (DebugMsg.Collecting) DebugMsg.Msg(string.Format("RawFile.SelectInstrument({0}, {1}) -> {2}", type, instrumentNumber, result));
            return result;
        }

        /// <summary>
        /// Converts each wrapper setting into its library object, calls the library, and wraps the
        /// returned object in ChromatogramData. A null settings array is passed through as null; a
        /// null element throws at settings[index]. For two settings, a library array of length 2 is
        /// filled at indexes 0 and 1.
        /// </summary>
        public ChromatogramData GetChromatogramData(ChromatogramSettings[] settings) {
            Array array;
            if (settings != null) {
                // Must be a typed array of the library settings type, not object[], so the
                // argument fits the parameter type resolved in LoadType.
                array = Array.CreateInstance(ChromatogramSettings.Type, settings.Length);

                for (int index = 0; index < array.Length; ++index) {
                    array.SetValue(settings[index].GetChromatogramSettings(), index);
                }
            } else {
                array = null;
            }

            // Wraps whatever object the library returns; ChromatogramData does the interpretation.
            ChromatogramData result = new ChromatogramData(m_methodGetChromatogramData.Invoke(m_internalRawFile, new object[] { array }));

            if (DebugMsg.Collecting) {
                // 2000 is only the initial capacity; the builder grows for longer logs.
                StringBuilder sb = new StringBuilder("RawFile.GetChromatogramData(", 2000);

                if (settings != null) {
                    for (int index = 0; index < settings.Length; ++index) {
                        if (index > 0) sb.Append(", ");
                        sb.Append('{');
                        sb.Append(settings[index].ToStringInternal());
                        sb.Append('}');
                    }
                } else {
                    sb.Append("<null>");
                }

                sb.Append(") -> ");
                // Append(object) writes result.ToString().
                sb.Append(result);

                DebugMsg.Msg(sb.ToString());
            }

            return result;
        }

        public ScanFilter[] GetAutoFilter() {
            // The cast relies on array covariance: a library array of reference objects can be
            // read as object[]. A null return throws at array.Length below.
            object[] array = (object[])m_methodGetAutoFilter.Invoke(m_internalRawFile, new object[] { });

            // Each library filter becomes one wrapper at the same index, so result.Length equals
            // array.Length.
            ScanFilter[] result = new ScanFilter[array.Length];
            for (int index = 0; index < result.Length; ++index) {
                result[index] = new ScanFilter(array[index]);
            }

            if (DebugMsg.Collecting) {
                StringBuilder sb = new StringBuilder("RawFile.GetAutoFilter() -> ", 2000);
                for (int index = 0; index < result.Length; ++index) {
                    if (index > 0) sb.Append(", ");
                    sb.Append('{');
                    sb.Append(result[index].ToStringInternal());
                    sb.Append('}');
                }
                DebugMsg.Msg(sb.ToString());
            }

            return result;
        }

        public ScanFilter GetFilterForScanNumber(int scanNumber) {
            // The returned library filter is wrapped without inspection; with logging on,
            // ToStringInternal calls into it straight away.
            ScanFilter result = new ScanFilter(m_methodGetFilterForScanNumber.Invoke(m_internalRawFile, new object[] { scanNumber }));
            if (DebugMsg.Collecting) DebugMsg.Msg(string.Format("RawFile.GetFilterForScanNumber({0}) -> {1}", scanNumber, result.ToStringInternal()));
            return result;
        }
    }

    /// <summary>
    /// Reflection proxy for the library's ScanFilter, built from library objects or from a filter
    /// string.
    /// </summary>
    public class ScanFilter {

        //= ReflectionSupport methods ======================================

        private static Assembly m_asm = null;
        private static Type m_scanFilterType = null;

        private static MethodInfo m_methodValidateFilterString = null;
        private static MethodInfo m_methodFromString = null;
        private static MethodInfo m_methodToString = null;

        /// <summary>
        /// Same lazy pattern as RawFile.LoadType: m_asm is set only after all three lookups
        /// succeed.
        /// </summary>
        internal static void LoadType() {
            if (m_asm == null) {
                Assembly asm = AssemblyHelper.IoAssembly;

                m_scanFilterType = AssemblyHelper.GetAssemblyType(asm, AssemblyHelper.IoName + ".ScanFilter");

                m_scanFilterType.GetMethods();

                m_methodValidateFilterString = m_scanFilterType.GetMethod("ValidateFilterString", new Type[] { typeof(string) });
                // Resolves ToString on the library type, whichever class in its hierarchy declares
                // it.
                m_methodToString = m_scanFilterType.GetMethod("ToString", new Type[] { });
                m_methodFromString = m_scanFilterType.GetMethod("FromString", new Type[] { typeof(string) });

                if (m_methodValidateFilterString == null ||
                    m_methodToString == null ||
                    m_methodFromString == null) {
                    throw new ReflectionTypeLoadException(new Type[] { }, new Exception[] { }, "Error loading all properties of ScanFilter from " + asm.GetName());
                }
                m_asm = asm;
            }
        }

        internal static Type Type {
            get {
                LoadType();
                return m_scanFilterType;
            }
        }

        //= State ==========================================================

        private object m_internalScanFilter;

        //= CTOR ===========================================================

        internal ScanFilter(object internalScanFilter) {
            // Instances are created from RawFile results, which may happen before anything else
            // has loaded ScanFilter's statics.
            LoadType();

            m_internalScanFilter = internalScanFilter;

            // With logging on, the constructor already calls the library ToString, so a null
            // internal object throws here.
            if (DebugMsg.Collecting) DebugMsg.Msg(string.Format("Creating ScanFilter({0})", ToStringInternal()));
        }

        //= Common =========================================================

        public object GetScanFilter() {
            // Hands out the raw library object for code that must pass it back into library calls.
            if (DebugMsg.Collecting) DebugMsg.Msg("ScanFilter FOUNDATION ACCESS");
            return m_internalScanFilter;
        }

        //= Properties =====================================================

        private string ToStringCommon() {
            // Invoked by reflection on the wrapped library object, so the text comes from the
            // library, not from this wrapper.
            return (string)m_methodToString.Invoke(m_internalScanFilter, new object[] { });
        }

        internal string ToStringInternal() {
            // The SF[...] bracketing marks filters inside log lines; it is used only by logging
            // calls and never by ToString.
            return "SF[" + ToStringCommon() + "]";
        }

        public override string ToString() {
            // Returns the library text unchanged, without the SF[...] bracketing.
            string result = ToStringCommon();
            if (DebugMsg.Collecting) DebugMsg.Msg(string.Format("ScanFilter.ToString() -> {0}", result));
            return result;
        }

        //= Utility methods ================================================

        public static bool ValidateFilterString(string from) {
            LoadType();
            // The null target fits because the library method is called as a static member.
            bool result = (bool)m_methodValidateFilterString.Invoke(null, new object[] { from });
            if (DebugMsg.Collecting) DebugMsg.Msg(string.Format("ScanFilter.ValidateFilterString({0}) -> {1}", from, result));
            return result;
        }

        public static ScanFilter FromString(string from) {
            LoadType();
            // Wraps the library's parsed filter; ValidateFilterString can check the string first.
            ScanFilter result = new ScanFilter(m_methodFromString.Invoke(null, new object[] { from }));
            if (DebugMsg.Collecting) DebugMsg.Msg(string.Format("ScanFilter.FromString({0}) -> ...", from));
            return result;
        }
    }
}
