/*
 * Writes and reads delimited text using the current culture's list separator, such as "," or ";".
 * ProtectCell escapes one cell, WriteFile joins cells into lines, and ReadFile parses lines back,
 * honoring quoted cells that hold separators, quotes or line breaks. The instance ExportTable asks
 * for a target file, builds a header row plus one row per grid row with the static ExportTable,
 * and writes them through WriteFile. GetSelectedRows turns a cell selection into distinct rows.
 * Only the instance method uses lib_Config, and only for localized texts.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;

using System.Text;

using System.IO;

using System.Globalization;

namespace CloseTheDoor {
    class lib_FileCsv {
        #region Constants
        /// <summary>
        /// Read once when the type is initialized, so a later culture change is not picked up.
        /// WriteFile uses the whole string, ReadFile only its first character.
        /// </summary>
        public static string gsExportSeparator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
        private const string gsLangExportFilterCsv = "exportFilterCsv";
        private const string gsLangExportFilterAllFiles = "exportFilterAllFiles";
        private const string gsLangMsgExportationDone = "msgExportationDone";
        #endregion

        private lib_Config gLibConfig;

        #region Constructor(s)
        #region Primary constructor
        public lib_FileCsv(lib_Config libConfig) {
            gLibConfig = libConfig;
        }
        #endregion
        #endregion

        /// <summary>
        /// Whether to quote is decided on the untruncated value; nMaxLength -1 means no limit.
        /// Quotes are always doubled, but the cell is wrapped only if it holds the separator, a
        /// quote, CR or LF. For example, with ";" the value a;"b becomes "a;""b". A null value
        /// becomes empty.
        /// </summary>
        public static string ProtectCell(string sValue, int nMaxLength) {
            if (sValue == null) return string.Empty;
            bool bQuote = (sValue.IndexOf(gsExportSeparator) > -1) || (sValue.IndexOf('"') > -1) || (sValue.IndexOf('\n') > -1) || (sValue.IndexOf('\r') > -1);

            if (nMaxLength > -1 && sValue.Length > nMaxLength) {
                sValue = sValue.Substring(0, nMaxLength);
            }

            // Replace all double quote by pair of double quote to unprotect is all the same.
            sValue = sValue.Replace("\"", "\"\"");
            if (!bQuote) {
                return sValue;
            }

            return "\"" + sValue + "\"";
        }

        /// <summary>
        /// The caller owns and closes the writer. A line that joins to nothing, such as a row with
        /// no cells or one empty cell, is not written; two empty cells still give ";".
        /// </summary>
        public static void WriteFile(StreamWriter swFileOut, string[][] sData, int nMaxLength) {
            foreach (string[] sLine in sData) {
                string sWrite = string.Empty;
                for (int j = 0; j < sLine.Length; j++) {
                    if (j == 0) {
                        sWrite = ProtectCell(sLine[0], nMaxLength);
                    } else {
                        sWrite += gsExportSeparator + ProtectCell(sLine[j], nMaxLength);
                    }
                }

                if (sWrite.Length > 0) {
                    swFileOut.WriteLine(sWrite);
                }
            }
        }

        public static string[][] ReadFile(StreamReader srFileIn) {
            char cSeparator = gsExportSeparator[0];

            List<string[]> lData = new List<string[]>();

            while (!srFileIn.EndOfStream) {
                List<string> lLine = new List<string>();
                // The added separator makes the last cell end on a separator, so the scan below
                // emits it like the others.
                string sLine = srFileIn.ReadLine() + gsExportSeparator; // fixing parser errors
                // A quoted cell can hold line breaks: while the quotes are unbalanced, the record
                // goes on over the next line.
                while (sLine.Split('"').Length % 2 == 0 && !srFileIn.EndOfStream)
                    sLine = sLine.Insert(sLine.Length - gsExportSeparator.Length, "\n" + srFileIn.ReadLine());
                int j = 0;

                for (int i = 0; i < sLine.Length; i++) {
                    if (sLine[i] == cSeparator) {
                        string sCell = sLine.Substring(j, i - j);
                        if (sCell.Length > 1 && sCell[0] == '\"' && sCell[sCell.Length - 1] == '\"') {
                            sCell = sCell.Substring(1, sCell.Length - 2);
                            sCell = sCell.Replace("\"\"", "\"");
                        }
                        lLine.Add(sCell);

                        j = i + 1;
                    } else if (sLine[i] == '"') {
                        // Jumps past a quoted section so separators inside it are not cells. For
                        // example, with ';', the line a;"x;""y";b skips from the first quote over
                        // the doubled pair to the closing quote. The next separator then yields
                        // "x;""y", which is unwrapped to x;"y. Without a closing quote, i stays
                        // put and scanning goes on character by character.
                        int nQuote = -1;
                        // A doubled quote stands for a quote inside the cell; the first single one closes it.
                        while (true) {
                            nQuote = sLine.IndexOf('"', i + 1);
                            if (nQuote > -1 && nQuote + 1 < sLine.Length && sLine[nQuote + 1] == '"') {
                                i = nQuote + 1;
                            } else {
                                break;
                            }
                        }

                        if (nQuote > -1) {
                            i = nQuote;
                        }
                    }
                }

                // Rows keep whatever cell count their line had; nothing pads them to a common
                // width.
                lData.Add(lLine.ToArray());
            }

            return lData.ToArray();
        }

        /// <summary>
        /// Returns true when the dialog is cancelled and false after writing. Appends ".csv" unless
        /// the name already ends with it, ignoring case, so "data.txt" becomes "data.txt.csv". An
        /// existing file is overwritten in the system's default encoding. The writer is closed in
        /// finally even if writing throws, and the done message shows only after a successful
        /// write.
        /// </summary>
        public bool ExportTable(DataGridView dgvData, string[] sColNames, string sDefaultFileName) {
            string sFilter = gLibConfig.GetLocaleString(gsLangExportFilterCsv) + " (*.csv)|*.csv|" + gLibConfig.GetLocaleString(gsLangExportFilterAllFiles) + " (*.*)|*.*";

            // Open save-to-file window
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = sFilter;
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.FileName = sDefaultFileName;
            if (saveFileDialog.ShowDialog() != DialogResult.OK) {
                return true;
            }

            // Make sure the file has the .csv extension
            string sFileName = saveFileDialog.FileName;
            if (sFileName.Length < 4 || (sFileName.Substring(sFileName.Length - 4).ToLower() != ".csv")) {
                sFileName = sFileName + ".csv";
            }

            string[][] sData = ExportTable(dgvData, sColNames);

            StreamWriter swFileOut = new StreamWriter(sFileName, false, System.Text.Encoding.Default);
            try {
                WriteFile(swFileOut, sData, -1);
            } finally {
                swFileOut.Close();
            }

            // Info
            MessageBox.Show(gLibConfig.GetLocaleString(gsLangMsgExportationDone), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);

            return false;
        }

        /// <summary>
        /// Row 0 holds the HeaderText of the named columns, in sColNames order; grid row j - 1 goes
        /// to row j. Null cells stay null here and become empty text in ProtectCell.
        /// </summary>
        public static string[][] ExportTable(DataGridView dgvData, string[] sColNames) {
            int nRows = dgvData.Rows.Count;
            string[][] sData = (string[][]) Array.CreateInstance(typeof(string[]), nRows + 1);

            int nCols = sColNames.Length;

            // First line contains header description
            sData[0] = (string[]) Array.CreateInstance(typeof(string), nCols);
            for (int i = 0; i < nCols; i++) {
                sData[0][i] = dgvData.Columns[sColNames[i]].HeaderText;
            }

            // Raised by one so the loop bound covers the header offset.
            nRows++;
            for (int j = 1; j < nRows; j++) {
                DataGridViewRow myDgRow = dgvData.Rows[j - 1];
                sData[j] = (string[]) Array.CreateInstance(typeof(string), nCols);

                for (int i = 0; i < nCols; i++) {
                    object oValue = myDgRow.Cells[sColNames[i]].Value;
                    if (oValue == null || oValue is string) {
                        sData[j][i] = (string) oValue;
                    } else {
                        sData[j][i] = oValue.ToString();
                    }
                }
            }

            return sData;
        }

        /// <summary>
        /// Each row appears once, in the order its first selected cell is enumerated, however many
        /// of its cells are selected.
        /// </summary>
        public static List<DataGridViewRow> GetSelectedRows(DataGridView dgvComponent) {

            List<DataGridViewRow> lDgRow = new List<DataGridViewRow>();
            List<int> lIndex = new List<int>();

            foreach (DataGridViewCell dgvCell in dgvComponent.SelectedCells) {
                int rowIndex = dgvCell.RowIndex;
                if (!lIndex.Contains(rowIndex)) {
                    lIndex.Add(rowIndex);
                    lDgRow.Add(dgvComponent.Rows[rowIndex]);
                }
            }

            return lDgRow;
        }
    }
}
