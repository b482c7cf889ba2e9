/*
 * Records messages and exceptions as CSV rows appended to a log file and shows them in message
 * boxes. The log file has one file per day, and rows are written only after ActivateLogging. Every
 * CatchError overload leads to one of two paths. One writes the log and then shows a dialog; the
 * other only writes the log. Each row carries UTC time, process and machine data, the message and
 * exception details.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;

namespace CloseTheDoor
{
	class lib_Log
	{
		const bool gbStackTrace = true;
		
		/// <summary>
		/// Stays false until ActivateLogging; while it is false, nothing is written to file.
		/// </summary>
		bool gbWriteFile;

		public lib_Log()
		{
		}

		/// <summary>
		/// Logs an end line on finalization. With no exceptions, the dialog path writes the line
		/// and returns without showing a box.
		/// </summary>
		~lib_Log()
		{
			CatchError("Program ended.");
		}

		public bool SelfTest()
		{
			return false;
		}

		/// <summary>
		/// Enables file writes and logs a start line with the process start time, user name and OS
		/// version as a message-only row.
		/// </summary>
		public void ActivateLogging()
		{
			gbWriteFile = true;
			
			// Log the first line as an information
			string sLine;
			sLine = "Program started on the " + gpCurProcess.StartTime.ToShortDateString() +
				" at " + gpCurProcess.StartTime.ToLongTimeString() +
				", UserName=\"" + Environment.UserName + "\"" +
				", OSVersion=\"" + Environment.OSVersion + "\"" +
				".";
			CatchError(sLine);
		}

		#region public bool CatchError(message,...);
		
		public bool CatchError(Exception eException)
		{
			return CatchError(null, eException);
		}

		public bool CatchError(Exception eException, bool bShowDialog)
		{
			return CatchError(null, eException, bShowDialog);
		}

		/// <summary>
		/// An empty array makes this a message-only entry: one row in the file and no dialog.
		/// </summary>
		public bool CatchError(string sMessage)
		{
			Exception[] eException = new Exception[0];
			return CatchError(sMessage, eException);
		}

		public bool CatchError(string sMessage, Exception eException)
		{
			Exception[] leException;
			leException = new Exception[1];
			leException[0] = eException;
			return CatchError(sMessage, leException);
		}

		public bool CatchError(string sMessage, Exception eException, bool bShowDialog)
		{
			Exception[] leException;
			leException = new Exception[1];
			leException[0] = eException;
			return CatchError(sMessage, leException, bShowDialog);
		}

		/// <summary>
		/// The result is always false; the dialog's answer is discarded.
		/// </summary>
		public bool CatchError(string sMessage, Exception[] leException)
		{
			CatchError(sMessage, leException, MessageBoxButtons.OK, MessageBoxIcon.Error);
			return false;
		}

		public bool CatchError(Exception[] leException)
		{
			return CatchError(null, leException);
		}

		/// <summary>
		/// False writes to file only; true also shows the dialog.
		/// </summary>
		public bool CatchError(string sMessage, Exception[] leException, bool bShowDialog)
		{

			if (bShowDialog)
			{
				return CatchError(sMessage, leException);
			}
			else
			{
				return SaveToLogFile(sMessage, leException);
			}
		}

		#endregion public bool CatchError(message,...);

		#region public bool CatchError(...,MessageBoxButtons,MessageBoxIcon);

		/// <summary>
		/// These overloads return the user's dialog choice instead of false.
		/// </summary>
		public DialogResult CatchError(Exception eException, MessageBoxButtons mbButtons)
		{
			return CatchError(null, eException, mbButtons);
		}

		public DialogResult CatchError(Exception eException, MessageBoxIcon mbIcon)
		{
			return CatchError(null, eException, mbIcon);	
		}

		public DialogResult CatchError(string sMessage, Exception eException, MessageBoxButtons mbButtons)
		{
			return CatchError(sMessage, eException, mbButtons, MessageBoxIcon.Error);
		}

		public DialogResult CatchError(string sMessage, Exception eException, MessageBoxIcon mbIcon)
		{
			return CatchError(sMessage, eException, MessageBoxButtons.OK, mbIcon);
		}

		public DialogResult CatchError(string sMessage, Exception eException, MessageBoxButtons mbButtons, MessageBoxIcon mbIcon)
		{
			Exception[] leException;
			leException = new Exception[1];
			leException[0] = eException;
			return CatchError(sMessage, leException, mbButtons, mbIcon);
		}

		/// <summary>
		/// The entry is logged before the modal dialog is shown. Message-only calls return OK
		/// without any dialog.
		/// </summary>
		private DialogResult CatchError(string sMessage, Exception[] leException, MessageBoxButtons mbButtons, MessageBoxIcon mbIcon)
		{
			string sText;

			SaveToLogFile(sMessage, leException);

			// Construct a text from the message and the exceptions
			int nNbExceptions;
			nNbExceptions = leException.Length;
			if (nNbExceptions == 0)
			{
				return DialogResult.OK;
			}
				
			sText = string.Empty;
			int nMax;
			// At most gnMaxNbExceptionsShown messages are listed, one per line, with "..." added
			// when there are more. For example, 12 exceptions with the default of 10 show ten
			// lines and then "...".
			nMax = gnMaxNbExceptionsShown;
			if (nNbExceptions < nMax)
			{
				nMax = nNbExceptions;
			}
			
			for (int nId=0; nId<nMax; nId++)
			{
				string sMsg;
				sMsg = leException[nId].Message;
				if (sText.Length == 0)
				{
					sText = sMsg;
				}
				else
				{
					sText = sText + "\n" + sMsg;
				}
			}
			if (gnMaxNbExceptionsShown < nNbExceptions)
			{
				sText = sText + "\n...";
			}

			// Add the warning message
			if (sMessage != null && sMessage.Length>0)
			{
				if (sText.Length == 0)
				{
					sText = sMessage;
				}
				else
				{
					sText = sMessage + "\n\n" + sText;
				}
			}

			// Display the options
			return MessageBox.Show(sText, gsDialogTitle, mbButtons, mbIcon);
		}

		/// <summary>
		/// Writes one row per exception, each repeating the message. A message with no exceptions
		/// gives one row; no exceptions and no message writes nothing. Returns false in every case.
		/// </summary>
		private bool SaveToLogFile(string sMessage, Exception[] leException)
		{
			if (gbWriteFile == false)
			{
				return false;
			}

			int nNbExceptions;
			nNbExceptions = leException.Length;
			if ((nNbExceptions == 0) && (sMessage != null) && (sMessage.Length>0))
			{
				AppendLine(sMessage, null);
			}
			else
			{
				foreach (Exception ex in leException)
				{
					AppendLine(sMessage, ex);
				}
			}

			return false;
		}

		/// <summary>
		/// Fills the year, month, day, hour, minute and second placeholders from local time,
		/// zero-padded, so month 3 becomes "03".
		/// </summary>
		public static string ReplaceDateTimeVars(string sFileName)
		{
			DateTime ldt;
			ldt = DateTime.Now;
			sFileName = sFileName.Replace(@"<YYYY>", string.Format("{0:0000}",ldt.Year));
			sFileName = sFileName.Replace(@"<MM>", string.Format("{0:00}",ldt.Month));
			sFileName = sFileName.Replace(@"<DD>", string.Format("{0:00}",ldt.Day));
			sFileName = sFileName.Replace(@"<HH>", string.Format("{0:00}",ldt.Hour));
			sFileName = sFileName.Replace(@"<MI>", string.Format("{0:00}",ldt.Minute));
			sFileName = sFileName.Replace(@"<SS>", string.Format("{0:00}",ldt.Second));
			return sFileName;
		}

		/// <summary>
		/// Adds the header row first when the current file does not exist yet, then appends
		/// everything through the CSV writer. The file name uses local time, while the row's time
		/// column uses UTC.
		/// </summary>
		private void AppendLine(string sLine, Exception ex)
		{
			try
			{
				string sLogFile = ReplaceDateTimeVars(gsLogFile);
				bool bExist = File.Exists(sLogFile);
				List<string[]> lCsvData;
				lCsvData = new List<string[]>();
				if (bExist == false)
				{
					// Write the header of this log file
					string[] lsHeader;
					lsHeader = new string[]{"Date time","Main module","Machine name","Session ID","Process ID","Total processor time (msec)",
						"Message","Exception","Exception message","Stack trace","Inner Exception"};
					lCsvData.Add(lsHeader);
				}
				
				DateTime dtUtcTime;
				dtUtcTime = DateTime.UtcNow;
				
				string sProcessorTime;
				// Processor time is rounded to whole milliseconds.
				sProcessorTime = Math.Round(gpCurProcess.TotalProcessorTime.TotalMilliseconds).ToString();
				if (ex == null)
				{
					string[] lsValue;
					lsValue = new string[]{
						dtUtcTime.ToShortDateString()+ " " + dtUtcTime.ToLongTimeString(),
						gpCurProcess.MainModule.ModuleName,
						Environment.MachineName,
						gpCurProcess.SessionId.ToString(),
						gpCurProcess.Id.ToString(),
						sProcessorTime,
						sLine,
						string.Empty,
						string.Empty,
						string.Empty,
						string.Empty
					};
					lCsvData.Add(lsValue);
				}
				else
				{
					string sStackTrace;
					string sInnerExceptionMessage;
					sStackTrace = ex.StackTrace;
					Exception eInnerException;
					eInnerException = ex.InnerException;
					if (eInnerException == null)
					{
						sInnerExceptionMessage = string.Empty;
					}
					else
					{
						// Only the inner exception's message and type are kept, not its stack
						// trace.
						sInnerExceptionMessage = eInnerException.Message + " (" + eInnerException.GetType().FullName + ")";
					}
					
					string[] lsValue;
					lsValue = new string[]{
						dtUtcTime.ToShortDateString() + " " + dtUtcTime.ToLongTimeString(),
						gpCurProcess.MainModule.ModuleName,
						Environment.MachineName,
						gpCurProcess.SessionId.ToString(),
						gpCurProcess.Id.ToString(),
						sProcessorTime,
						sLine,
						ex.GetType().FullName,
						ex.Message,
						sStackTrace,
						sInnerExceptionMessage
					};
					lCsvData.Add(lsValue);
				}
				// The -1 argument is passed to the CSV writer as it stands; its meaning lies in
				// that writer.
				// The file is opened once the row is made, and closed even when writing fails.
				using (StreamWriter fout = new StreamWriter(sLogFile, true, Encoding.Default))
					lib_FileCsv.WriteFile(fout, lCsvData.ToArray(), -1);
			}
			catch
			{
				// If writing log failed, user maybe doesn't need log. No warning is thus displayed.
			}
		}

		#endregion public bool CatchError(...,MessageBoxButtons,MessageBoxIcon);

		/// <summary>
		/// Limit on exception messages listed in one dialog; it is public and can change at run
		/// time.
		/// </summary>
		public int gnMaxNbExceptionsShown = 10;
		/// <summary>
		/// The current process, read for start time, module name, session and process ids, and
		/// processor time.
		/// </summary>
		private Process gpCurProcess = Process.GetCurrentProcess();
		private string gsDialogTitle =
			Application.ProductName + " v" + Application.ProductVersion;
		/// <summary>
		/// A relative name, so it resolves against the current directory. Placeholders are filled
		/// at each write, so a new file begins when the day changes.
		/// </summary>
		public static string gsLogFile = Application.ProductName + "-log-<YYYY><MM><DD>.csv";
	}
}
