/*
 * Formats sizes, durations and text, and substitutes ${name} tags with values. Init must run
 * before HumanSize or HumanTime, since it loads their localized unit lists; it reads
 * Program.gLibConfig, not the instance passed to the constructor. HumanSize passes its result
 * through Variable_ReplaceList, so a ${Plural:1:...} tag in a unit name resolves against the
 * number. Variable_ReplaceList handles ${Plural:...}, ${Zero:...}, plain ${name} and ${name:flags}
 * tags, delegating flag encoding to Variable_ReplaceOptions. GetSimpleOsVersion turns an OS
 * version into a short Windows name for Program's description fields.
 */
using System;
using System.Collections.Generic;

using System.Web;

namespace CloseTheDoor {

    class lib_Conversion {
        private const string gsLangUnitsDisk = "unitsDisk";
        private const string gsLangUnitsTime = "unitsTime";

        // Human time converter
        public long[] gnHumanTimeChunk = { 60L, 60L, 24L };
        /// <summary>
        /// The time unit list needs one more entry than gnHumanTimeChunk (s, min, h, d for 60, 60,
        /// 24); it is set to null when shorter, and HumanTime then throws.
        /// </summary>
        public string[] gsHumanSizeUnit, gsHumanTimeUnit;

        // Local chain Assistants
        private lib_Config gLibConfig;

        #region Constructor(s)
        #region Primary constructor
        public lib_Conversion(lib_Config libConfig) {
            gLibConfig = libConfig;
        }
        #endregion
        #endregion

        #region Public Functions
        //
        // Initialisation of possible Human... conversion units
        //
        public void Init() {
            // Only the byte unit carries ${Plural:1:s}, so "1 byte" but "500 bytes".
            gsHumanSizeUnit = Program.gLibConfig.GetLocaleString(gsLangUnitsDisk, "byte${Plural:1:s},KiB,MiB,GiB,TiB").Split(',');
            gsHumanTimeUnit = Program.gLibConfig.GetLocaleString(gsLangUnitsTime, "s,min,h,d").Split(',');

            // Cannot process time units yet
            if (gsHumanTimeUnit.Length <= gnHumanTimeChunk.Length) {
                // With three chunks, at least four units are required; "s,min,h" alone would be
                // rejected.
                gsHumanTimeUnit = null;
            }
        }

        //
        // Convert size in bytes to rounded number of (kilo,mega,giga...)byte.
        //
        public string HumanSize(long lSize) {
            // lSize: Size of file in bytes :
            // e.g. "5.24 MiB" for 5 501 152 bytes.
            long floor = 102400;
            // The size is scaled by 100 to keep two decimals in integer math, then divided by 1024
            // while it is at least 1024 × 100. For example, 5 501 152 × 100 = 550 115 200, then
            // 537 221 (KiB), then 524 (MiB); 524 < 102400, so h = 2 and the result is 524 / 100 =
            // "5.24 MiB".
            int h = 0;
            long currentSize = lSize * 100;
            for (; h < gsHumanSizeUnit.Length && currentSize >= floor; currentSize /= 1024, h++) { }
            return Variable_ReplaceList("${1} " + gsHumanSizeUnit[h], new object[] { currentSize / 100f });
        }

        /// <summary>
        /// Divides by each chunk while the running quotient reaches it, keeping the last quotient
        /// and remainder. Only the top unit and the one below it are shown. For example, 3725 s
        /// gives 62 r5, then 1 r2, so the result is "1h 2min" and the 5 s are dropped; 45 s gives
        /// "45s"; 120 s gives "2min".
        /// </summary>
        public string HumanTime(long nSecDuration) {
            int i = 0;
            long nCurrentChunkValue = nSecDuration;
            long nRemainder = 0;
            for (; i < gnHumanTimeChunk.Length && (nSecDuration >= gnHumanTimeChunk[i]); i++) {
                nCurrentChunkValue = nSecDuration / gnHumanTimeChunk[i];
                nRemainder = nSecDuration - (nCurrentChunkValue * gnHumanTimeChunk[i]);
                nSecDuration = nCurrentChunkValue;
            }
            string sReturn = nCurrentChunkValue + gsHumanTimeUnit[i];
            if (nRemainder > 0) {
                sReturn += " " + nRemainder + gsHumanTimeUnit[i - 1];
            }
            return sReturn;
        }

        //
        // Truncate redundant spaces
        //
        // ("   Hello    big    world   ".TrimAll())
        // ("Hello big world")
        //
        public static string TrimAll(string sInput) {
            // Note: Remove line returns before as they are white-spaces.

            // Transform all strange delimiters into spaces.
            char[] cDelimiter = { '\t', '\n' };
            // Only tab and newline are turned into spaces; a '\r' inside the text survives, though
            // Trim removes it at the ends. The loop below needs several passes because each
            // Replace only halves a run of spaces: 5 spaces become 3, then 2, then 1.
            foreach (char c in cDelimiter) {
                sInput = sInput.Replace(c, ' ');
            }

            // Remove spaces at either extremety
            sInput = sInput.Trim();

            // Make all spaces unitary double spaces by doubles
            for (; sInput.IndexOf("  ", StringComparison.Ordinal) > -1; sInput = sInput.Replace("  ", " ")) ;

            return sInput;
        }

        //
        // Truncate all line returns for a field
        //
        // ("\n\n\nTest\n\nZZZ\n")
        // ("Test ZZZ")
        //
        public static string RemoveLineReturns(string sValue) {
            // Replace all line character by spaces
            while (sValue.IndexOf('\n') > -1) {
                // Replace(char) already swaps every '\n', so this loop runs once. The double-space
                // loop below needs several passes for longer runs, and tabs and '\r' are left as
                // they are.
                sValue = sValue.Replace('\n', ' ');
            }

            // Remove all double spaces
            while (sValue.IndexOf("  ") > -1) {
                sValue = sValue.Replace("  ", " ");
            }

            return sValue.Trim();
        }

        //
        // Capitalize the first letter of every word and lower case the others.
        //
        // ("hello world, the GooD wORLD.")
        // ("Hello World, The Good World.")
        //
        public static string Capitalize(string sInput) {
            // Splits on single spaces only; the empty pieces left by repeated spaces are kept, so
            // Join restores the original spacing. Punctuation stays part of its word: "world,"
            // becomes "World,".
            string[] sWord = sInput.Split(' ');

            for (int i = 0; i < sWord.Length; i++) {
                if (sWord[i].Length == 0) {
                    continue;
                }
                char[] cWord = sWord[i].ToCharArray();

                // Capitalize first letter of the word
                cWord[0] = cWord[0].ToString().ToUpper().ToCharArray()[0];

                // Lower case other letters
                for (int j = 1; j < cWord.Length; j++) {
                    cWord[j] = cWord[j].ToString().ToLower().ToCharArray()[0];
                }

                sWord[i] = new string(cWord);
            }

            return string.Join(" ", sWord);
        }

        public static bool IsEmpty(string sValue) {
            if (sValue == null) return true;
            return (sValue.Length == 0);
        }

        /// <summary>
        /// Values are powers of two, added together in option tags; for example, 18 means
        /// Hexadecimal plus UrlUnicode.
        /// </summary>
        public enum geOptVariableEncode {
            UrlAnsi = 1,
            UrlUnicode = 2,
            UrlDecode = 4,
            Javascript = 8,
            Hexadecimal = 16,
        }

        /// <summary>
        /// Values get the names "1", "2" and so on, so ${1} stands for the first value.
        /// </summary>
        public static string Variable_ReplaceList(string sInput, params object[] oValue) {
            return Variable_ReplaceList(sInput, null, oValue);
        }

        /// <summary>
        /// Copies keys and values into parallel arrays in the dictionary's enumeration order.
        /// </summary>
        public static string Variable_ReplaceList(string sInput, Dictionary<string, object> dVariable) {
            int l = dVariable.Keys.Count;
            string[] sVariable = (string[]) Array.CreateInstance(typeof(string), l);
            object[] oValue = (object[]) Array.CreateInstance(typeof(object), l);
            int i = 0;
            foreach (string key in dVariable.Keys) {
                sVariable[i] = key;
                oValue[i] = dVariable[key];
                i++;
            }

            return Variable_ReplaceList(sInput, sVariable, oValue);
        }

        /// <summary>
        /// Values are processed one at a time, in order. Numeric values first resolve their
        /// ${Plural:...} and ${Zero:...} tags, then every value replaces its plain ${name} tags,
        /// then its ${name:options} tags. A null value becomes an empty string.
        /// </summary>
        public static string Variable_ReplaceList(string sInput, string[] sVariable, object[] oValue) {
            // With no values, the input is returned untouched, tags included.
            if (oValue == null || oValue.Length == 0) {
                return sInput;
            }

            // If not array of variable name is given, generating them with a basic numerotation.
            if (sVariable == null) {
                // Two values, for example, get the names "1" and "2".
                int nLength = oValue.Length;
                sVariable = (string[]) Array.CreateInstance(typeof(string), nLength);
                for (int i = 0; i < nLength; i++) {
                    sVariable[i] = (i + 1).ToString();
                }
            }

            // Explicit names must pair one-to-one with the values.
            if (sVariable.Length != oValue.Length) {
                throw new Exception("lib_Conversion::Variable_ReplaceList: sVariable.Length != oValue.Length");
            }

            for (int j = 0; j < oValue.Length; j++) {
                object obj = oValue[j];
                string value = null;

                // Only these six numeric types get plural and zero handling; decimal, byte, uint
                // and other types fall to the plain ToString branch.
                if (obj is int || obj is long || obj is float || obj is double || obj is Int16 || obj is SByte) {
                    // Plural detection
                    bool fSingular, fZero;
                    if (obj is int) {
                        // True for absolute values below 2, the singular case: then the
                        // tag's second part is used for -1, 0 and 1, and the first part
                        // otherwise. With "${Plural:1:s}", 1 gives "" and 5 gives "s".
                        fSingular = Math.Abs((int) obj) < 2;
                        fZero = (((int) obj) == 0);
                    } else if (obj is long) {
                        fSingular = Math.Abs((long) obj) < 2;
                        fZero = (((long) obj) == 0);
                    } else if (obj is float) {
                        fSingular = Math.Abs((float) obj) < 2;
                        fZero = (((float) obj) == 0);
                    } else if (obj is double) {
                        fSingular = Math.Abs((double) obj) < 2;
                        fZero = (((double) obj) == 0);
                    } else if (obj is Int16) {
                        fSingular = Math.Abs((Int16) obj) < 2;
                        fZero = (((Int16) obj) == 0);
                    } else { // if (obj is SByte)
                        fSingular = Math.Abs((SByte) obj) < 2;
                        fZero = (((SByte) obj) == 0);
                    }

                    // Handles ${Plural:name:A:B}: the text between the prefix and the first '}' is
                    // split on ':'. Singular gives B, or empty if there is no B. Plural gives A;
                    // if B parses as a number, it is used as option flags applied to A. The loop
                    // ends when no tag remains or no '}' follows; an unclosed tag is left in
                    // place.
                    string match = "${Plural:" + sVariable[j] + ":";
                    while (true) {
                        int index = sInput.IndexOf(match);
                        if (index == -1) {
                            break;
                        }

                        int nEnd = sInput.IndexOf("}", index);
                        if (nEnd == -1) {
                            break;
                        }

                        string sPart = sInput.Substring(index, (nEnd - index) + 1);
                        index += match.Length;
                        string[] sPluralise = sInput.Substring(index, nEnd - index).Split(':');
                        value = sPluralise[0];
                        if (fSingular) {
                            if (sPluralise.Length < 2) {
                                value = string.Empty;
                            } else {
                                value = sPluralise[1];
                            }
                        } else {
                            if (sPluralise.Length > 1) {
                                int nOption = 0;
                                if (int.TryParse(sPluralise[1], out nOption)) {
                                    value = Variable_ReplaceOptions(value, nOption, sPluralise);
                                }
                            }
                        }

                        // Replace swaps every identical copy of the tag at once, so repeated
                        // identical tags take one pass.
                        sInput = sInput.Replace(sPart, value);
                    }

                    // Handles ${Zero:name:A:B}: zero gives A; nonzero gives B, or the number's own
                    // text if there is no B. For example, ${Zero:1:none} gives "none" for 0 and
                    // "3" for 3.
                    match = "${Zero:" + sVariable[j] + ":";
                    while (true) {
                        int index = sInput.IndexOf(match);
                        if (index == -1) {
                            break;
                        }

                        int nEnd = sInput.IndexOf("}", index);
                        if (nEnd == -1) {
                            break;
                        }

                        string sPart = sInput.Substring(index, (nEnd - index) + 1);
                        index += match.Length;
                        string[] sZero = sInput.Substring(index, nEnd - index).Split(':');
                        if (fZero) {
                            value = sZero[0];
                        } else {
                            if (sZero.Length > 1) {
                                value = sZero[1];
                            } else {
                                value = obj.ToString();
                            }
                        }

                        sInput = sInput.Replace(sPart, value);
                    }

                    // At this point, the rest is to treat a value as a string
                    value = obj.ToString();
                } else if (obj is string) {
                    value = (string) obj;
                } else if (obj == null) {
                    value = string.Empty;
                } else {
                    // Treats as a string
                    value = obj.ToString();
                }

                // Later names are searched after this insertion, so a value can feed another tag:
                // if value 1 is "${2}", it becomes value 2.
                sInput = sInput.Replace("${" + sVariable[j] + "}", value);
                string sMatch = "${" + sVariable[j] + ":";
                // The search goes on after each inserted value, so a value holding a tag is not
                // read again.
                int nFrom = 0;
                while (true) {
                    int nStart = sInput.IndexOf(sMatch, nFrom);
                    if (nStart == -1) {
                        break;
                    }

                    int nEnd = sInput.IndexOf("}", nStart);
                    if (nEnd == -1) {
                        break;
                    }

                    string sValue = value;
                    // The text between "${name:" and the next '}' is split on ':'; the first piece
                    // holds the flags.
                    string[] sOption = sInput.Substring(nStart + sMatch.Length, nEnd - nStart - sMatch.Length).Split(':');
                    int nOption = 0;
                    // Options are a sum of geOptVariableEncode flags; e.g. ${1:2} applies Unicode
                    // url encoding. A non-number leaves the value unchanged but the tag is still
                    // removed. Each tag encodes the plain value.
                    if (int.TryParse(sOption[0], out nOption)) {
                        sValue = Variable_ReplaceOptions(value, nOption, sOption);
                    }

                    sInput = sInput.Substring(0, nStart) + sValue + sInput.Substring(nEnd + 1);
                    nFrom = nStart + sValue.Length;
                }
            }
            return sInput;
        }

        /// <summary>
        /// Steps run in a fixed order. Hexadecimal applies only when the whole input parses as an
        /// int, so "255" becomes "0xff". Javascript escaping comes next. Then either UrlDecode,
        /// which overrides both encode flags, or encoding: ANSI or Unicode url encoding applies
        /// only when exactly one of those two flags is set. If either encode flag is set, '.' then
        /// becomes "%2E"; with flags 3, dots are replaced but nothing is encoded. For example, "a.b
        /// c" with flag 2 becomes "a.b+c", then "a%2Eb+c".
        /// </summary>
        private static string Variable_ReplaceOptions(string sInput, int nOptions, string[] sParam) {
            int nValue = 0;
            if ((nOptions & ((int) geOptVariableEncode.Hexadecimal)) == ((int) geOptVariableEncode.Hexadecimal)) {
                if (int.TryParse(sInput, out nValue)) {
                    sInput = "0x" + string.Format("{0:X}", nValue).ToLower();
                }
            }

            // Standard: prevents javascript code injection (for direct usage in HTML web browser intefrace)
            if ((nOptions & ((int) geOptVariableEncode.Javascript)) == ((int) geOptVariableEncode.Javascript)) {
                // Backslashes are doubled before the quotes are escaped; in the other order, the
                // backslashes added for the quotes would be doubled again.
                sInput = sInput.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
            }

            // Url decoding, or url encoding to mimimize invalid query caused by special characters.
            bool fDecode = ((nOptions & ((int) geOptVariableEncode.UrlDecode)) == ((int) geOptVariableEncode.UrlDecode));
            if (fDecode) {
                sInput = HttpUtility.UrlDecode(sInput);
            } else {
                bool fEncodeA = ((nOptions & ((int) geOptVariableEncode.UrlAnsi)) == ((int) geOptVariableEncode.UrlAnsi));
                bool fEncodeU = ((nOptions & ((int) geOptVariableEncode.UrlUnicode)) == ((int) geOptVariableEncode.UrlUnicode));
                if (fEncodeA && !fEncodeU) {
                    sInput = HttpUtility.UrlEncode(sInput);
                }

                if (fEncodeU && !fEncodeA) {
                    sInput = HttpUtility.UrlEncodeUnicode(sInput);
                }

                // In any case, the character '.' that could be used to spoof the end of an URL is replaced by its hexadecimal representation '%2E'
                if (fEncodeA || fEncodeU) {
                    sInput = sInput.Replace(".", "%2E");
                }
            }

            return sInput;
        }

        /// <summary>
        /// Matches "Major.Minor" within the platform, so "4.0" means NT4 under Win32NT but 95 under
        /// Win32Windows. Versions not listed, such as 10.0, and other platforms return plain
        /// "Windows".
        /// </summary>
        public static string GetSimpleOsVersion(OperatingSystem osVersion) {
            string RoughOsName = "Windows";
            string RoughOsVersion = osVersion.Version.Major + "." + osVersion.Version.Minor;

            switch (osVersion.Platform) {
                case PlatformID.Win32NT:   // Windows NT or later
                    switch (RoughOsVersion) {
                        case "6.2":
                            return RoughOsName + " 8";
                        case "6.1":
                            return RoughOsName + " 7";
                        case "6.0":
                            return RoughOsName + " Vista";
                        case "5.2":
                            return RoughOsName + " XP x64";
                        case "5.1":
                            return RoughOsName + " XP";
                        case "5.0":
                            return RoughOsName + " 2000";
                        case "4.0":
                            return RoughOsName + " NT4";
                        default:
                            return RoughOsName;
                    }
                case PlatformID.Win32Windows:   // Windows 95, 98, 98SE and Me.
                    switch (RoughOsVersion) {
                        case "4.90":
                            return RoughOsName + " Me";
                        case "4.10":
                            return RoughOsName + " 98";
                        case "4.0":
                            return RoughOsName + " 95";
                        default:
                            return RoughOsName;
                    }
                default:
                    return RoughOsName;
            }
        }
        #endregion
    }
}
