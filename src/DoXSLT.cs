/*
 * A command-line tool that runs an XSLT stylesheet over either an XML file (-i) or an XML list of
 * files matching one or more wildcard specs (-f or -F). Main checks the arguments, opens the
 * source as a stream, collects options and name=value stylesheet parameters, then hands everything
 * to TransformDoc. For -f/-F, MakeFileListXML gathers matches through MyFileSystemInfo.Convert and
 * serializes them as a MyFileSystemInfoList into an in-memory stream. The return code is 0 on
 * success, 1 for argument problems and 2 when loading or transforming fails.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Xml.Serialization;

namespace DoXSLT
{
	/// <summary>
	/// One matched file, split into its parts so the stylesheet can use each one, e.g. C:\a\b.txt
	/// gives Folder C:\a, FileName b, Extension .txt.
	/// </summary>
	[Serializable]
	public class MyFileSystemInfo {

		public String Folder = "";
		public String FileName = "";
		public String Extension = "";

		public MyFileSystemInfo() {}

		public MyFileSystemInfo(FileSystemInfo fsi) {
			Folder = Path.GetDirectoryName(fsi.FullName);
			FileName = Path.GetFileNameWithoutExtension(fsi.Name);
			Extension = Path.GetExtension(fsi.Name);
		}

		/// <summary>
		/// Builds a new array of length new+old: the new matches go first, at indexes 0..n-1, and
		/// the earlier list is copied after them, e.g. 2 new and 3 old give 5 entries with the old
		/// ones at 2..4. A null old list just gives the converted new entries.
		/// </summary>
		public static MyFileSystemInfo[] Convert(FileSystemInfo[] fsiList, MyFileSystemInfo[] fsiOldList) {
			int newLength = fsiList.Length;
			if (fsiOldList != null) {
				newLength += fsiOldList.Length;
			}
			MyFileSystemInfo[] a = new MyFileSystemInfo[newLength];
			for (int i=fsiList.GetLowerBound(0);i<=fsiList.GetUpperBound(0);i++){
				a.SetValue(new MyFileSystemInfo(fsiList[i]), i);
			}
			if (fsiOldList != null) {
				fsiOldList.CopyTo(a, fsiList.GetUpperBound(0)+1);
			}
			return a;
		}

	}

	/// <summary>
	/// Serializes as a FileList root holding one File element per entry, with no wrapping array
	/// element, because of the XmlElement attribute on Files.
	/// </summary>
	[System.Xml.Serialization.XmlRootAttribute("FileList", Namespace="http://filelist.example/DoXSLT/FileList")]
	public class MyFileSystemInfoList {
		[XmlElement("File")] public MyFileSystemInfo[] Files;
	
		public MyFileSystemInfoList() {}
	}

	public class MainClass
	{
		private const string usageText = @"Usage is DoXSLT [-i xmlFile | -[f|F] filespec] xsltScript [-d] [-s] [-o outfile] [arg1=val1,]

Return status may be 0 => No error, 1 => Parameter Error, 2 => Transform Error.";
		/// <summary>
		/// The switch, its argument and the stylesheet path.
		/// </summary>
		private const int posArgs = 3;	// The minimum number of command line arguments

		public static int Main(string[] args)
		{

			TextWriter outputter = Console.Error;
			XsltArgumentList xslArgs = new XsltArgumentList();
			// "con:" is a marker for writing the result to standard output instead of to a file.
			string resultDoc = "con:";
			string[] param;
			Stream srcStream;
			int rtn = 0;
			bool outputDoc = false;
			bool outputScript = false;

			if (args.Length < posArgs) {
				outputter.WriteLine(usageText);
				return 1;
			}
			
			if (args[0] == "-i") {
				if (!File.Exists(args[1])) {
					outputter.WriteLine("File '" + args[1] + "' not found!");
					return 1;
				}
				srcStream = new FileStream(args[1], FileMode.Open, FileAccess.Read);
			} else if (args[0] == "-f" || args[0] == "-F") {
				try {
					srcStream = MakeFileListXML(args[1], (args[0] == "-F"));
				} catch(Exception e) {
					outputter.WriteLine("Exception: " + e.ToString() + " processing '" + args[1] + "'");
					return 1;
				}
			} else {
				outputter.WriteLine(usageText);
				return 1;
			}
			

			// args[2] should point to the XSLT to use
			if (!File.Exists(args[2])) {
				outputter.WriteLine("File '" + args[2] + "' not found!");
				// srcStream is null when -f/-F matched no files, so it is closed only if it was
				// opened.
				if (srcStream != null) {
					srcStream.Close();
				}
				return 1;
			}

			// Cycle through the paramaters
			for (int i=posArgs; i<args.Length; i++) {
				if (args[i] == "-o") {
					if ((i+1)<args.Length) {
						resultDoc = args[i+1];
						// Skips the file name so it is not read again as a parameter.
						i++;
					} else {
						outputter.WriteLine("Missing output file name\n" + usageText);
						if (srcStream != null) {
							srcStream.Close();
						}
						return 1;
					}
				} else if (args[i] == "-d") {
					outputDoc = true;
				} else if (args[i] == "-s") {
					outputScript = true;
				} else {
					param = args[i].Split('=');
					// The argument must hold exactly one '=', so a value that contains '=' is
					// rejected, e.g. a=b=c splits into 3 parts.
					if (param.Length != 2) {
						outputter.WriteLine("Invalid XSLT Parameter '" + args[i] + "'\n" + usageText);
						if (srcStream != null) {
							srcStream.Close();
						}
						return 1;
					}
					// Parameters are added with no namespace URI.
					xslArgs.AddParam(param[0], "", param[1]);
				}
			}

			if (srcStream != null) {
				rtn = TransformDoc(srcStream, args[1], args[2], outputDoc, outputScript, resultDoc, xslArgs, outputter);
				srcStream.Close();
			} else {
				// No file list was built, so nothing is transformed and the call counts as a
				// parameter error.
				rtn = 1;
			}
			return rtn;			
		}

		/// <summary>
		/// The two flags map to XsltSettings (document() function, embedded script). Any exception
		/// during load or transform is reported to errorWriter and gives 2.
		/// </summary>
		private static int TransformDoc(Stream sourceDoc, string sourceName, string xsltDoc, bool bAllowDoc, bool bAllowScript, string resultDoc, XsltArgumentList xslArgs, TextWriter errorWriter) {

			TextWriter outputter = null;

			try {	
				//create the XmlUrlResolver instance
				XmlUrlResolver xslResolver = new XmlUrlResolver();
				// Lets the stylesheet's imports, includes and document() calls reach network
				// resources as the current user.
				xslResolver.Credentials = System.Net.CredentialCache.DefaultCredentials;
				//Create a new transform instance
				XslCompiledTransform xslt = new XslCompiledTransform();
				// Allow documents and scripts as requested
				XsltSettings settings = new XsltSettings(bAllowDoc, bAllowScript);
				// Load stylesheet using our resolver.
				xslt.Load("file://" + Path.GetFullPath(xsltDoc), settings, xslResolver);

				if (resultDoc == "con:") {
					outputter = Console.Out;
				} else {
					outputter = new StreamWriter(resultDoc);
				}
				// Transform XML document
				xslt.Transform(new XPathDocument(sourceDoc), xslArgs, new XmlTextWriter(outputter));
				outputter.Close();	
				errorWriter.WriteLine("Transformed " + sourceName + " to " + resultDoc);
			} catch (Exception e) {
				errorWriter.WriteLine("Exception: " + e.ToString());
				if (outputter != null && resultDoc != "con:") {
					outputter.Close();
				}
				return 2;
			}
			return 0;
		}		

		/// <summary>
		/// Each ';'-separated spec is split into a folder (or "." if there is none) and a wildcard
		/// pattern. A missing folder or a failing spec is reported and skipped. Returns null when
		/// nothing matched, otherwise a stream rewound to 0.
		/// </summary>
		private static MemoryStream MakeFileListXML(string fileSpecList, bool dumpFile) {
			String[] files = fileSpecList.Split(';');
			MyFileSystemInfoList FileList = new MyFileSystemInfoList();
			MemoryStream ms = null;

			// Loop through all the file specs and collect the matching files
			foreach (string fileName in files) {
				string folder = Path.GetDirectoryName(fileName);
				string pattern;
				if (String.IsNullOrEmpty(folder)) {
					folder = ".";
					pattern = fileName;
				} else {
					pattern = Path.GetFileName(fileName);
				}
				try {
					DirectoryInfo dir = new DirectoryInfo(folder);
					if (!dir.Exists) {
						Console.Error.WriteLine("Could not find folder '" + dir.FullName + "'");
					} else {
						FileList.Files = MyFileSystemInfo.Convert(dir.GetFileSystemInfos(pattern), FileList.Files);
					}
				} catch(Exception e) {
					Console.Error.WriteLine("Exception: " + e.ToString() + " processing '" + pattern + "' in '" + folder + "'");
				}
			}
			// Serialize the list of files to a stream
			if (FileList.Files != null && FileList.Files.Length > 0) {
				ms = new MemoryStream();
				XmlSerializer srlzr = new XmlSerializer(FileList.GetType());
				TextWriter writer = new StreamWriter(ms);
				srlzr.Serialize(writer, FileList);
				if (dumpFile) {
					// Rewinds to echo the XML, then rewinds again below so the transform reads
					// from the start.
					ms.Position = 0;
					TextReader tr = new StreamReader(ms);
					Console.Error.WriteLine(tr.ReadToEnd());
				}
				ms.Position = 0;
			}
			return ms;
		}
	}

namespace Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "8.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// A single thread-synchronized settings instance shared through Default.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
		public static Settings Default {
            get {
                return defaultInstance;
            }
        }
    }
}

}
