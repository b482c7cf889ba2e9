/*
 * Provides HTTP fetching over HttpWebRequest, a set of small text parsers for URL queries, HTML
 * tags, cookie headers and JSON, and two launchers for Windows Internet Options dialogs through
 * rundll32. The FetchUrl overloads end in two workers. One sends a GET, or turns the URL's query
 * into a form POST body. The other posts a body that is already encoded. Both workers use the
 * instance's cookie container, so cookies carry over between calls on one instance, and both
 * honour static debug file paths that replace or record the response text. The JSON parser first
 * records a flat list of token positions and nesting levels, then builds lists from it
 * recursively, with objects as name/value pairs that Json_GetByProperty searches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CloseTheDoor
{
	/// <summary>
	/// Each instance carries its own HTTP session through its cookie container; the FetchUrl
	/// overloads and Url_ParamEncode need an instance, while the remaining helpers are static.
	/// </summary>
	class lib_Web
	{ // Class about web

		public enum geMethod { Get, Post };
		/// <summary>
		/// Sent as the User-Agent header by both FetchUrl workers; since it is public static,
		/// changing it affects every instance.
		/// </summary>
		public static string gsUserAgent = "Mozilla/5.0 (Windows; U; Windows NT)";
		/// <summary>
		/// These two strings are the messages of the plain Exception thrown by the JSON and HTML
		/// parsers below, so a caller can recognise a format failure by comparing the message.
		/// </summary>
		public static string gsErrJsonInvalidFormat = "JSON: Invalid format";
		public static string gsErrHtmlInvalidFormat = "HTML: Invalid format";

		/// <summary>
		/// Flags meant to be OR-ed into the mask given to ClearMyTracks; FullReset is 255 | 4096 =
		/// 4351.
		/// </summary>
		public enum geClearMyTracksItem
		{
			History            = 1,
			Cookies            = 2,
			TemporaryInternetFiles = 8,
			FormData           = 16,
			Passwords          = 32,
			DeleteAll          = 255,
			AddOns             = 4096,
			FullReset          = (DeleteAll|AddOns)
		}

		/// <summary>
		/// Matches one ASCII letter or digit; Url_ParamEncode tests one character at a time against
		/// it and escapes anything that fails.
		/// </summary>
		Regex greUrlParam = new Regex("[a-zA-Z0-9]", RegexOptions.ECMAScript);
		/// <summary>
		/// Every request made through this instance shares this container, so cookies set by one
		/// response go out with later requests; separate instances keep separate sessions.
		/// </summary>
		CookieContainer gccSession = new System.Net.CookieContainer();

		public lib_Web() { }

		//---- Url -------------------------------------------------------

		public string FetchUrl(string sUrl) { return(FetchUrl(sUrl,geMethod.Get,null,null)); }
		/// <summary>
		/// The short overloads pass null for the encoding and the referer, which the worker treats
		/// as the default encoding and no Referer header.
		/// </summary>
		public string FetchUrl(string sUrl,geMethod eMethod) { return(FetchUrl(sUrl,eMethod,null,null)); }
		public string FetchUrl(string sUrl,geMethod eMethod,string sReferer) { return(FetchUrl(sUrl,eMethod,null,sReferer)); }
		public string FetchUrl(string sUrl,geMethod eMethod,Encoding eDatasFormat) { return(FetchUrl(sUrl,eMethod,eDatasFormat,null)); }

		/// <summary>
		/// A null eDatasFormat means Encoding.Default for the body and StreamReader's default
		/// (UTF-8 with byte-order-mark detection) for the response; otherwise one encoding serves
		/// both directions.
		/// </summary>
		public string FetchUrl(string sUrl,geMethod eMethod,Encoding eDatasFormat,string sReferer)
		{ // Fetch a Url and returns data
			// When a load path is set, no request is made and the file's text is returned,
			// whatever the URL or method.
			if (gsDebugFileToLoad != null)
				return(DebugFileLoad());

			string sPostDataAsUrl = string.Empty;
			if (eMethod == geMethod.Post)
			{ // http://www.server.com/page.htm?param=text or http://www.server.com/page.htm
				int nWhere = sUrl.IndexOf('?');
				if (nWhere > -1)
				{
					sPostDataAsUrl = sUrl.Substring(nWhere+1);
					sUrl = sUrl.Substring(0,nWhere);
				}
			}

			HttpWebRequest httpRqt = (HttpWebRequest)WebRequest.Create(sUrl);
			if (eMethod == geMethod.Post)
				httpRqt.Method = "POST";
			httpRqt.UserAgent   = gsUserAgent;
			httpRqt.CookieContainer = gccSession;
			httpRqt.Referer = sReferer;
			// Lets a proxy that requires authentication accept the request with the current
			// Windows user's credentials.
			if (httpRqt.Proxy != null)
				httpRqt.Proxy.Credentials = CredentialCache.DefaultCredentials;

			// Posting data
			if (eMethod == geMethod.Post)
			{
				byte[] abPostData;
				if (eDatasFormat == null)
					abPostData = Encoding.Default.GetBytes(sPostDataAsUrl);
				else
					abPostData = eDatasFormat.GetBytes(sPostDataAsUrl);

				httpRqt.ContentType = "application/x-www-form-urlencoded";
				// ContentLength has to be set before GetRequestStream is called and has to equal
				// the number of bytes written, or the request fails.
				httpRqt.ContentLength = abPostData.Length;
				Stream sPost = httpRqt.GetRequestStream();
				try { 
					sPost.Write(abPostData,0,abPostData.Length);
				} finally { sPost.Close(); }
			}

			string sDatas = string.Empty;
			// GetResponse throws WebException on HTTP error statuses and network failures, so the
			// reading and the debug save below are then skipped.
			WebResponse httpRsp = httpRqt.GetResponse();
			try { 
				Stream httpStr = httpRsp.GetResponseStream();
				try { 
					StreamReader str;
					if (eDatasFormat == null)
						str = new StreamReader(httpStr);
					else
						str = new StreamReader(httpStr,eDatasFormat);
					try {
						sDatas = str.ReadToEnd();
					} finally { str.Close(); }
				} finally { httpStr.Close(); }
			} finally { httpRsp.Close(); }

			// Records the decoded text, written back with the same encoding that was used to read
			// it.
			if (gsDebugFileToSave != null)
				DebugFileWrite(sDatas,eDatasFormat);

			return(sDatas);
		} // FetchUrl

		//.. POST data

		public string FetchUrl(string sUrl,Dictionary<string,string> dPostData,Encoding eDatasFormat,string sReferer)
		{ // POST some datas
			// Builds "key=value&key=value" in dictionary enumeration order; keys go in as given
			// and only values pass through Url_ParamEncode, so {q:"a b"} yields "q=a+b", and an
			// empty dictionary posts an empty body.
			string sPostDataAsUrl = string.Empty;

			foreach (string sKey in dPostData.Keys)
			{ string sAddParam = sKey + "=" + Url_ParamEncode(dPostData[sKey]);
				if (sPostDataAsUrl.Length > 0) { sPostDataAsUrl += "&"; }
				sPostDataAsUrl += sAddParam;
			}

			return(FetchUrl(sUrl,sPostDataAsUrl,eDatasFormat,sReferer));
		} // FetchUrl

		/// <summary>
		/// Works on the UTF-8 bytes: space becomes '+', ASCII letters and digits stay, and every
		/// other byte, '-', '.', '_' and '~' included, becomes %XX in upper-case hex, so "a-b c"
		/// gives "a%2Db+c".
		/// </summary>
		public string Url_ParamEncode(string sValue)
		{ // RFC 3986 / + = space
			string sRtn = string.Empty;
			foreach (byte b in Encoding.UTF8.GetBytes(sValue))
			{
				// A byte cast to char lies between 0 and 255, so the bytes of a multi-byte
				// character never match the letter/digit pattern and are always escaped.
				char c = (char)b;
				if (c == ' ')
					sRtn += "+";
				else
				{
					string sOneChar = c.ToString();
					if (greUrlParam.Match(sOneChar).Success)
						sRtn += sOneChar;
					else
					{
						// Escapes each byte of the UTF-8 encoding: "é" becomes "%C3%A9".
						int nAscii = System.Convert.ToInt32(c);
						sRtn += "%" + string.Format("{0:X2}",nAscii);
					}
				}
			}
			return(sRtn);
		} // Url_ParamEncode

		/// <summary>
		/// The body is sent as given, converted to bytes with the chosen encoding, and the URL
		/// keeps any query string it has.
		/// </summary>
		public string FetchUrl(string sUrl,string sPostDataAsUrl,Encoding eDatasFormat,string sReferer)
		{ // Fetch a Url (POST method) and returns data
			if (gsDebugFileToLoad != null)
				return(DebugFileLoad());

			HttpWebRequest httpRqt = (HttpWebRequest)WebRequest.Create(sUrl);
			httpRqt.Method = "POST";
			httpRqt.UserAgent   = gsUserAgent;
			httpRqt.CookieContainer = gccSession;
			httpRqt.Referer = sReferer;
			if (httpRqt.Proxy != null)
				httpRqt.Proxy.Credentials = CredentialCache.DefaultCredentials;

			// Posting data
			{
				byte[] abPostData;
				if (eDatasFormat == null)
					abPostData = Encoding.Default.GetBytes(sPostDataAsUrl);
				else
					abPostData = eDatasFormat.GetBytes(sPostDataAsUrl);

				httpRqt.ContentType = "application/x-www-form-urlencoded";
				httpRqt.ContentLength = abPostData.Length;
				Stream sPost = httpRqt.GetRequestStream();
				try { 
					sPost.Write(abPostData,0,abPostData.Length);
				} finally { sPost.Close(); }
			}

			string sDatas = string.Empty;
			WebResponse httpRsp = httpRqt.GetResponse();
			try { 
				Stream httpStr = httpRsp.GetResponseStream();
				try { 
					StreamReader str;
					if (eDatasFormat == null)
						str = new StreamReader(httpStr);
					else
						str = new StreamReader(httpStr,eDatasFormat);
					try {
						sDatas = str.ReadToEnd();
					} finally { str.Close(); }
				} finally { httpStr.Close(); }
			} finally { httpRsp.Close(); }

			if (gsDebugFileToSave != null)
				DebugFileWrite(sDatas,eDatasFormat);

			return(sDatas);
		} // FetchUrl

		// Http -- Debug
		private static string gsDebugFileToSave = null;
		/// <summary>
		/// Both paths are static, so setting one affects every instance: the load path replaces
		/// each fetch with the file's text, and the save path copies each fetched response into the
		/// file.
		/// </summary>
		private static string gsDebugFileToLoad = null;

		/// <summary>
		/// Both constructors overwrite the file, so it holds only the most recent response.
		/// </summary>
		private static void DebugFileWrite(string sDatas,Encoding eDatasFormat)
		{
			StreamWriter str;
			if (eDatasFormat == null)
				str = new StreamWriter(gsDebugFileToSave);
			else
				str = new StreamWriter(gsDebugFileToSave,false,eDatasFormat);

			if (str != null)
			{
				try {
					str.Write(sDatas);
				} finally { str.Close(); }
			}
		} // DebugFileWrite

		private static string DebugFileLoad()
		{
			string sDatas = null;

			StreamReader str = new StreamReader(gsDebugFileToLoad);
			if (str != null)
			{
				try {
					sDatas = str.ReadToEnd();
				} finally { str.Close(); }
			}

			return(sDatas);
		} // DebugFileLoad

		//---- Url parameters --------------------------------------------

		public static string Url_GetParameter(string sUrl,string sParameterName)
		{ // http://www.host.com/page.php?param=chaine&par2=1
			string sSimpleUrl;
			// Without '?' the whole text is read as the query. URL names are lower-cased before
			// the comparison but sParameterName is not, so it must be given in lower case; the
			// first match wins, its value is returned undecoded ("?Page=2" with "page" gives "2"),
			// and the result is null when nothing matches.
			int nWhere = sUrl.IndexOf('?');
			if (nWhere < 0)
				sSimpleUrl = sUrl;
			else
				sSimpleUrl = sUrl.Substring(nWhere+1);

			foreach (string sParam in sSimpleUrl.Split('&'))
			{
				nWhere = sParam.IndexOf('=');
				if (nWhere != -1 && sParam.Substring(0,nWhere).ToLower() == sParameterName)
					return(sParam.Substring(nWhere+1));
			}
			return(null);
		} // Url_GetParameter

		/// <summary>
		/// Names keep their case here, a part without '=' maps to an empty string, and values are
		/// not decoded; "page.php?" yields a single entry whose key and value are both empty.
		/// </summary>
		public static Dictionary<string,string> Url_GetParameters(string sUrl)
		{ // http://www.host.com/page.php?param=chaine&par2=1
			int nWhere = sUrl.IndexOf('?');
			if (nWhere > -1)
				sUrl = sUrl.Substring(nWhere+1);

			Dictionary<string,string> dParams = new Dictionary<string, string>();

			foreach (string sParam in sUrl.Split('&'))
			{
				nWhere = sParam.IndexOf('=');
				// A repeated name keeps its last value.
				if (nWhere > -1)
					dParams[sParam.Substring(0,nWhere)] = sParam.Substring(nWhere+1);
				else
					dParams[sParam] = string.Empty;
			}
			return(dParams);
		} // Url_GetParameters

		//---- Html ------------------------------------------------------

		public static string Html_GetTagAttribut(string sHtmlTag,string sLowHtmlTag,string sLowAttributeName)
		{ // Get the value of the attribute $sAttributeName of this html tag
			// Only the first tag in the text is read: the attributes run from the first white
			// space after '<' to the first '>', and sLowAttributeName must be lower case because
			// the keys are lower-cased.
			int nLtSign = sHtmlTag.IndexOf('<');
			if (nLtSign == -1) return(null);
			int nEndTag = sHtmlTag.IndexOf('>',nLtSign+1);
			if (nEndTag == -1) return(null);
			// Attributes start after the first white space, so a tag with none ("<br>") yields
			// null rather than an empty set.
			int nStart = sHtmlTag.IndexOfAny(new char[] { ' ', '\t', '\r', '\n' },nLtSign+1);
			if (nStart == -1) return(null);

			// Null comes back both when the attribute is missing and when it has no value, as with
			// "checked" in "<input checked>".
			Dictionary<string,string> dAtts = Html_GetTagAttributs(sHtmlTag,sHtmlTag.ToLower(),nStart,nEndTag);
			if (!dAtts.ContainsKey(sLowAttributeName)) return(null);
			return(dAtts[sLowAttributeName]);
		} // Html_GetTagAttribut

		/// <summary>
		/// Scans positions nStart to nEnd-1 with one flag: nEqSign is 0 while a name is expected
		/// and 1 after '='. Each word or quoted run sets nAttWordPos/nAttWordEnd, and the block at
		/// the end of the loop stores it as the pending name or as that name's value. For "
		/// href='x' checked" the result is href="x" and checked=null. A name that appears twice
		/// makes Dictionary.Add throw ArgumentException.
		/// </summary>
		public static Dictionary<string,string> Html_GetTagAttributs(string sHtmlTag,string sLowHtmlTag,int nStart,int nEnd)
		{ // Get all attributes of this html tag
			Dictionary<string,string> dAtts = new Dictionary<string, string>(); // key=lower attribut name | value=attribut value

			int nAttWordPos = -1;
			int nAttWordEnd = -1;
			int nEqSign = 0;
			string sAttName = null;
			// $tag must be in form : <sometag key="value" key="val""ue" key='value' key=value key=value"val" key=
			// sometag too can have : attributes without values, <sometag checked
			for (int i=nStart ; i<nEnd ; i++)
			{
				char cWhere = sHtmlTag[i];

				// Attribut value
				if (cWhere == '"' || cWhere == '\'')
				{
					// The value runs to the next matching quote that has no backslash before it;
					// with no such quote the HTML format error is thrown. i is left on the closing
					// quote, so the scan resumes after it.
					nAttWordPos = i + 1;
					do {
						i = sHtmlTag.IndexOf(cWhere,i+1);
						if (i == -1)
							throw new Exception(gsErrHtmlInvalidFormat);
					} while (sHtmlTag[i-1] == '\\');
					nAttWordEnd = i;
				}
				// Attribut value (2)
				else if (cWhere == '=')
				{
					nEqSign = 1;
				}
				// End of tag
				// A slash ends the tag unless it begins an unquoted value ("href=/x")
				else if (cWhere == '>' || (cWhere == '/' && nEqSign == 0))
					i = nEnd; // break
				// Word Attribut
				else if (!char.IsWhiteSpace(cWhere))
				{
					// A new word while a name is pending and no '=' has been seen means that name
					// had no value, so it is stored with null.
					if (nEqSign == 0 && sAttName != null) { dAtts.Add(sAttName.ToLower(),null); sAttName = null; }
					nAttWordPos = i;
					cWhere = sHtmlTag[i];
					// While a value is being read (nEqSign 1) a '/' is kept, so "href=/a/b" gives
					// "/a/b"; a name stops at '/'.
					while ((i < nEnd) && (!char.IsWhiteSpace(cWhere)) && (cWhere != '=') && (cWhere != '>') && (cWhere != '/' || nEqSign == 1))
					{
						i++;
						cWhere = sHtmlTag[i];
					}
					nAttWordEnd = i;
					// Steps back so that the loop's increment lands on the character that ended
					// the word, such as '=', which then gets its own handling.
					i--; // prompt
				}

				if (nAttWordEnd > -1 && nAttWordPos > -1)
				{
					string sAttWord = sHtmlTag.Substring(nAttWordPos,nAttWordEnd-nAttWordPos);
					nAttWordPos = -1;
					nAttWordEnd = -1;
					switch (nEqSign)
					{
						case(0) : // Get Name
							{ // name [...]
								sAttName = sAttWord;
							} break;
						case(1) : // Get Value
							{ // [name =] value
								dAtts.Add(sAttName.ToLower(),sAttWord);
								sAttName = null;
								nEqSign = 0;
							} break;
					}
				}
			}
			// A name still pending at the end, as in "checked" or a trailing "key=", is kept with
			// a null value.
			if (sAttName != null)
				{ dAtts.Add(sAttName.ToLower(),null); sAttName = null; }

			return(dAtts);
		} // Html_GetTagAttributs

		//---- Http reader -----------------------------------------------

		public static Dictionary<string, string> GetHttpCookieValues(string sCookie)
		{
			Dictionary<string, string> loRtn = new Dictionary<string, string>();

			if (sCookie == null) return (loRtn);

			// Each ';' part is trimmed and split at its first '=' only. The name is trimmed but
			// the value keeps its leading spaces, so "a = b; c" gives a=" b" and c=null; empty
			// parts are skipped.
			foreach (string sActCookie in sCookie.Split(';'))
			{
				string sCookieName;
				string[] asCookieParts;

				string sTempCookie = sActCookie.Trim();
				asCookieParts = sTempCookie.Split(new char[] { '=' }, 2);
				sCookieName = asCookieParts[0].TrimEnd();

				if (sCookieName.Length == 0) continue;
				// On a repeated cookie name the first value wins; the value runs to the end, so
				// "a=b=c" gives "b=c".
				if (!loRtn.ContainsKey(sCookieName))
				{
					if (asCookieParts.Length == 1)
						loRtn.Add(sCookieName,null);
					else
						loRtn.Add(sCookieName,asCookieParts[1]);
				}
			}
			return (loRtn);
		}  // GetHttpCookieValues

		//---- Dialogs ---------------------------------------------------

		public static Process ConnectionDialog()
		{ // Connection dialog for internet
			// Starts rundll32 without waiting and returns its Process, so the caller decides
			// whether to wait for the dialog to close.
			return(System.Diagnostics.Process.Start("rundll32.exe","inetcpl.cpl,LaunchConnectionDialog"));
		} // ConnectionDialog

		//--

		public static Process ClearMyTracks(int nWhatToCleanMask)
		{ // Launch Windows Clear-My-Tracks dialog
			string[] asExe = new string[2];
			asExe[0] = "rundll32.exe";
			// The mask goes on the command line as decimal text: a mask of 3 (History | Cookies)
			// gives "InetCpl.cpl,ClearMyTracksByProcess 3".
			asExe[1] = "InetCpl.cpl,ClearMyTracksByProcess " + nWhatToCleanMask.ToString();

			ProcessStartInfo psExe = new ProcessStartInfo(asExe[0],asExe[1]);
			psExe.WindowStyle = ProcessWindowStyle.Minimized;
			return(System.Diagnostics.Process.Start(psExe));
		} // ClearMyTracks

		//---- Json ------------------------------------------------------

		enum geJsonInfo { Type,Level,PosStart,PosEnd };
		/// <summary>
		/// Each token found by Json_Parse is an int[4] indexed by geJsonInfo, holding its
		/// geJsonType, its nesting level (-1 for the outermost) and its start and end character
		/// positions, both inclusive.
		/// </summary>
		enum geJsonType { Array,Object,String,Value };

		/// <summary>
		/// The scan below lists every container, string and bare token in text order.
		/// Json_GetObject then builds entry 0, the first token, into .NET values: arrays become
		/// List&lt;object&gt;, objects become List&lt;object[]&gt; of {name, value} pairs, and
		/// strings become the raw text between the quotes with escape sequences left as written.
		/// Empty or white-space-only input returns null.
		/// </summary>
		public static object Json_Parse(string sData)
		{ // Parse a JSON data to objects
			// Variables
			List<int[]> resultat = new List<int[]>();
			int nItem = 0;
			int nLevel = -1;

			// Build table of 'objects'
			char[] seps = { '[', ']', '{', '}', ',', ':', '"', ' ', '\t', '\r', '\n' };
			int nSep;
			char cSep;
			for (nSep = 0; nSep < sData.Length; nSep++)
			{
				cSep = sData[nSep];
				switch (cSep)
				{
				// Commas and colons are not recorded; Json_GetObject tells names from values by
				// their position inside an object.
				case ',':
				case ':':
					{
						break;
					}
				case '[':
				case '{':
					{
						int[] aWhere = (int[])Array.CreateInstance(typeof(int), Enum.GetNames(typeof(geJsonInfo)).Length);
						if (cSep == '[') // array
							aWhere[(int)geJsonInfo.Type] = (int)geJsonType.Array;
						else // object
							aWhere[(int)geJsonInfo.Type] = (int)geJsonType.Object;
						// A container takes the current level and its contents sit one level
						// deeper: in [1,[2]] the outer array is at -1, the 1 and the inner array
						// are at 0, and the 2 is at 1.
						aWhere[(int)geJsonInfo.Level] = nLevel;
						aWhere[(int)geJsonInfo.PosStart] = nSep;
						aWhere[(int)geJsonInfo.PosEnd] = -1;
						resultat.Add(aWhere);
						nLevel++;
						break;
					}
				case ']':
				case '}':
					{
						if (nLevel < 0)
							throw new Exception(gsErrJsonInvalidFormat);
						nLevel--;
						int nType;
						if (cSep == ']') // array
							nType = (int)geJsonType.Array;
						else // object
							nType = (int)geJsonType.Object;
						// Closes the first still-open entry of the same kind at the new level. A
						// mismatched closer, such as '}' for '[', finds none and leaves the
						// opener's PosEnd at -1, which the check after the loop rejects.
						for (nItem = 0; nItem < resultat.Count; nItem++)
						{
							if (resultat[nItem][(int)geJsonInfo.Type] != nType) continue;
							if (resultat[nItem][(int)geJsonInfo.Level] != nLevel) continue;
							if (resultat[nItem][(int)geJsonInfo.PosEnd] != -1) continue;
							resultat[nItem][(int)geJsonInfo.PosEnd] = nSep;
							break;
						}
						break;
					}
				case '"':
					{ // String type
						int nStart = nSep;
						// A quote is escaped when an odd number of backslashes stands before it.
						do
						{
							// For the text "a\"b" the quote at index 3 has one backslash before it
							// (count 1, odd) and is skipped; the quote at index 5 has none, so the
							// string spans positions 0 to 5.
							nSep = sData.IndexOf('"', nSep + 1);
							if (nSep == -1)
								throw new Exception(gsErrJsonInvalidFormat);
						} while ((nSep - nStart - 1 - sData.Substring(nStart + 1, nSep - nStart - 1).TrimEnd('\\').Length) % 2 == 1);
						int[] aWhere = (int[])Array.CreateInstance(typeof(int), Enum.GetNames(typeof(geJsonInfo)).Length);
						aWhere[(int)geJsonInfo.Type] = (int)geJsonType.String;
						aWhere[(int)geJsonInfo.Level] = nLevel;
						aWhere[(int)geJsonInfo.PosStart] = nStart;
						aWhere[(int)geJsonInfo.PosEnd] = nSep;
						resultat.Add(aWhere);
						break;
					}
				default:
					{ // Value type
						// Here a separator can only be white space.
						if (cSep.ToString().IndexOfAny(seps) == -1)
						{ // not a space
							int nStart = nSep;
							// Scans a bare token (number, true, false, null) up to the next
							// separator or the end of the text.
							while (cSep.ToString().IndexOfAny(seps) == -1)
							{
								nSep++;
								if (nSep == sData.Length) break;
								cSep = sData[nSep];
							}
							// Steps back onto the token's last character, which keeps PosEnd
							// inclusive and lets the next iteration handle the separator: in "12]"
							// the token is 12 and the ']' still closes its array.
							nSep--; // prompt
							int[] aWhere = (int[])Array.CreateInstance(typeof(int), Enum.GetNames(typeof(geJsonInfo)).Length);
							aWhere[(int)geJsonInfo.Type] = (int)geJsonType.Value;
							aWhere[(int)geJsonInfo.Level] = nLevel;
							aWhere[(int)geJsonInfo.PosStart] = nStart;
							aWhere[(int)geJsonInfo.PosEnd] = nSep;
							resultat.Add(aWhere);
						}
						break;
					}
				}
			}

			// After the scan, each opener must have been closed; a leftover level or an entry
			// whose PosEnd is still -1 means the brackets are unbalanced or mismatched.
			if (nLevel != -1)
				throw new Exception(gsErrJsonInvalidFormat);
			for (nItem = 0; nItem < resultat.Count; nItem++)
				if (resultat[nItem][(int)geJsonInfo.PosEnd] == -1)
					throw new Exception(gsErrJsonInvalidFormat);

			// Build object result
			if (resultat.Count > 0)
				return (Json_GetObject(ref sData, ref resultat, 0));

			return (null);
		} // Json_Parse

		/// <summary>
		/// For a container, its children are the later entries exactly one level deeper; deeper
		/// entries are skipped here because the call for their own container picks them up. The
		/// text and the token list are passed down the recursion unchanged.
		/// </summary>
		static object Json_GetObject(ref string sData, ref List<int[]> loInfo, int nItem)
		{ // Get object from info[nItem]
			int[] aInfo = loInfo[nItem];
			switch (aInfo[(int)geJsonInfo.Type])
			{
			case (int)geJsonType.Value:
				{
					// Numbers are tried as int, then long, then float when it holds the value
					// exactly, then double, so 5 comes back as Int32, 5000000000 as Int64 and 0.1
					// as Double; parsing uses the current culture.
					string sValue = sData.Substring(aInfo[(int)geJsonInfo.PosStart], aInfo[(int)geJsonInfo.PosEnd] - aInfo[(int)geJsonInfo.PosStart] + 1).ToLower();
					// The token is lower-cased first, so True, NULL and FALSE are also accepted; a
					// token that does not parse, such as an unquoted word, raises the JSON format
					// error.
					switch (sValue)
					{
					case "true":
						return true;
					case "false":
						return false;
					case "null":
						return null;
					default:
						// Integer ?
						int nValue;
						if (Int32.TryParse(sValue, out nValue))
							return nValue;
						// Long ?
						long lValue;
						if (Int64.TryParse(sValue, out lValue))
							return lValue;
						// Float ?
						float fValue;
						if (float.TryParse(sValue, out fValue) && fValue == double.Parse(sValue))
							return fValue;
						// Double
						double dValue;
						if (double.TryParse(sValue, out dValue))
							return dValue;
						// Others
						throw new Exception(gsErrJsonInvalidFormat);
					}
				}
			case (int)geJsonType.String:
				{
					return sData.Substring(aInfo[(int)geJsonInfo.PosStart] + 1, aInfo[(int)geJsonInfo.PosEnd] - aInfo[(int)geJsonInfo.PosStart] - 1);
				}
			case (int)geJsonType.Array:
				{
					List<object> loValues = new List<object>();
					int nLevel = aInfo[(int)geJsonInfo.Level] + 1;
					int nEndInfo = aInfo[(int)geJsonInfo.PosEnd];
					for (int i = nItem + 1; i < loInfo.Count; i++)
					{
						int[] aInfoBis = loInfo[i];
						if (aInfoBis[(int)geJsonInfo.Level] != nLevel) continue;
						// Entries follow text order, so the first same-level entry that starts
						// after this array's closing bracket belongs to a later sibling and ends
						// the search.
						if (aInfoBis[(int)geJsonInfo.PosStart] > nEndInfo) break;
						loValues.Add(Json_GetObject(ref sData, ref loInfo, i));
					}
					return loValues;
				}
			case (int)geJsonType.Object:
				{
					// Same-level children alternate name, value, name, value, and each completed
					// pair is added, so {"a":1,"b":2} gives [{"a",1},{"b",2}]; names are not
					// checked to be strings, and duplicate names are kept in order.
					List<object[]> loObjects = new List<object[]>();
					int nLevel = aInfo[(int)geJsonInfo.Level] + 1;
					int nEndInfo = aInfo[(int)geJsonInfo.PosEnd];
					object[] aHalf = null;
					int nHalf = 0; // even=name / odd=value
					for (int i = nItem + 1; i < loInfo.Count; i++)
					{
						if (nHalf == 0) aHalf = (object[])Array.CreateInstance(typeof(object), 2);
						int[] aInfoBis = loInfo[i];
						if (aInfoBis[(int)geJsonInfo.Level] != nLevel) continue;
						if (aInfoBis[(int)geJsonInfo.PosStart] > nEndInfo) break;
						aHalf[nHalf] = Json_GetObject(ref sData, ref loInfo, i);
						if (nHalf == 1)
							loObjects.Add(aHalf);
						nHalf = (nHalf + 1) % 2;
					}
					if (nHalf != 0) // must be even (ended with a value)
						throw new Exception(gsErrJsonInvalidFormat);
					return loObjects;
				}
			}
			throw new Exception();
		} // Json_GetObject

		/// <summary>
		/// Expects a parsed JSON object (a List&lt;object[]&gt;), and the cast throws
		/// InvalidCastException for any other shape. Returns the value of the first pair whose name
		/// matches exactly, and null both when nothing matches and when the value is JSON null.
		/// </summary>
		public static object Json_GetByProperty(object oJsonData, string sPropertyName)
		{
			List<object[]> loObjects = (List<object[]>)oJsonData;
			foreach (object[] aProperty in loObjects)
			{
				if ((string)aProperty[0] != sPropertyName)
					continue;
				return aProperty[1];
			}
			return null;
		} // Json_GetByProperty

	} // lib_web

} // namespace CloseTheDoor
