/*
 * These tests run MainClass.Main end to end inside a fresh temporary folder, using input files
 * that the constructor writes there. Run swaps in string writers for the console, calls Main and
 * restores the console writers. It then keeps what Main printed in stdout and stderr for the
 * assertions. Exit code 0 means success, 1 a usage or input error, and 2 a failed transform.
 */
using System;
using System.IO;
using Xunit;

namespace DoXSLT.Tests
{
	// One class: the console and the current folder are shared by the whole process.
	public class MainClassTests
	{
		private const string Books = "<books><book>A</book><book>B</book></books>";
		/// <summary>
		/// Prints each book followed by a comma, then parameter p, a dash and parameter q, so a run
		/// with the default parameters gives "A,B,dp-dq".
		/// </summary>
		private const string Style = @"<xsl:param name='p' select=""'dp'""/><xsl:param name='q' select=""'dq'""/>
<xsl:template match='/'><xsl:for-each select='//book'><xsl:value-of select='.'/>,</xsl:for-each><xsl:value-of select='$p'/>-<xsl:value-of select='$q'/></xsl:template>";
		/// <summary>
		/// The f prefix must match the namespace of the generated file list, which is shown in the
		/// PrintsFileListWithUpperF test.
		/// </summary>
		private const string List = @"<xsl:template match='/'><xsl:for-each select='f:FileList/f:File'><xsl:value-of select='f:FileName'/><xsl:value-of select='f:Extension'/>;</xsl:for-each></xsl:template>";
		/// <summary>
		/// document() loads books.xml a second time and counts its two books, which Main permits
		/// only with -d.
		/// </summary>
		private const string Doc = @"<xsl:template match='/'><xsl:value-of select=""count(document('books.xml')//book)""/></xsl:template>";
		private const string Script = @"<msxsl:script language='C#' implements-prefix='u'>public string Twice(string s) { return s + s; }</msxsl:script>
<xsl:template match='/'><xsl:value-of select=""u:Twice('ab')""/></xsl:template>";

		/// <summary>
		/// These are filled in Run's finally block, so they hold the captured text even when Main
		/// throws.
		/// </summary>
		private string stdout, stderr;

		// Writes the inputs into a new temporary folder, which becomes the current one.
		public MainClassTests() {
			// A random name keeps the files of each test instance apart from those of the others.
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(Path.Combine(dir, "sub"));
			Environment.CurrentDirectory = dir;
			File.WriteAllText("books.xml", Books);
			foreach (string[] xsl in new[] { new[] { "style", Style }, new[] { "list", List }, new[] { "doc", Doc }, new[] { "script", Script } }) {
				File.WriteAllText(xsl[0] + ".xsl", "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform' xmlns:msxsl='urn:schemas-microsoft-com:xslt' xmlns:u='urn:u' xmlns:f='http://filelist.example/DoXSLT/FileList'><xsl:output method='text'/>" + xsl[1] + "</xsl:stylesheet>");
			}
			// These files stay empty because the listing tests use only their folders, names and
			// extensions.
			File.WriteAllText("sub/a.txt", "");
			File.WriteAllText("sub/c.cfg", "");
			File.WriteAllText("b.cfg", "");
		}

		private int Run(params string[] args) {
			TextWriter oldOut = Console.Out, oldErr = Console.Error;
			StringWriter o = new StringWriter(), e = new StringWriter();
			Console.SetOut(o);
			Console.SetError(e);
			try {
				return MainClass.Main(args);
			} finally {
				// Restoring the writers in finally keeps a throwing Main from leaving later output
				// captured.
				Console.SetOut(oldOut);
				Console.SetError(oldErr);
				stdout = o.ToString();
				stderr = e.ToString();
			}
		}

		[Fact]
		public void TransformsFileToStandardOutput() {
			// The input is only read: a reader that shares it for reading alone does not block it.
			using (new FileStream("books.xml", FileMode.Open, FileAccess.Read, FileShare.Read)) {
				Assert.Equal(0, Run("-i", "books.xml", "style.xsl"));
			}
			Assert.Equal("A,B,dp-dq", stdout);
		}

		[Fact]
		public void PassesParameters() {
			Assert.Equal(0, Run("-i", "books.xml", "style.xsl", "p=1"));
			// Only p is overridden, and q keeps its default.
			Assert.Equal("A,B,1-dq", stdout);
		}

		[Fact]
		public void WritesOutputFile() {
			Assert.Equal(0, Run("-i", "books.xml", "style.xsl", "-o", "out.txt"));
			Assert.Equal("", stdout);
			Assert.Equal("A,B,dp-dq", File.ReadAllText("out.txt"));
		}

		[Fact]
		public void ListsFilesLastSpecFirst() {
			Assert.Equal(0, Run("-f", "sub/*.txt;*.cfg;none/*.txt", "list.xsl"));
			Assert.Equal("b.cfg;a.txt;", stdout);
			Assert.Contains("Could not find folder '" + Path.GetFullPath("none") + "'", stderr);
		}

		[Fact]
		public void PrintsFileListWithUpperF() {
			Assert.Equal(0, Run("-F", "sub/*.cfg", "list.xsl"));
			Assert.Equal("c.cfg;", stdout);
			// -F also writes the indented file list to stderr, and removing "\r" makes the check
			// independent of line endings.
			Assert.Contains("xmlns=\"http://filelist.example/DoXSLT/FileList\">\n  <File>\n    <Folder>" + Path.GetFullPath("sub") + "</Folder>\n    <FileName>c</FileName>\n    <Extension>.cfg</Extension>\n  </File>\n</FileList>", stderr.Replace("\r", ""));
		}

		[Fact]
		public void AllowsDocumentOnlyWithD() {
			Assert.Equal(0, Run("-i", "books.xml", "doc.xsl", "-d"));
			Assert.Equal("2", stdout);
			Assert.Equal(2, Run("-i", "books.xml", "doc.xsl"));
		}

		[Fact]
		public void AllowsScriptOnlyWithS() {
			Assert.Equal(0, Run("-i", "books.xml", "script.xsl", "-s"));
			Assert.Equal("abab", stdout);
			Assert.Equal(2, Run("-i", "books.xml", "script.xsl"));
		}

		[Fact]
		public void ReportsErrors() {
			Assert.Equal(1, Run("-i", "books.xml"));
			Assert.StartsWith("Usage is DoXSLT", stderr);
			Assert.Equal(1, Run("-x", "books.xml", "style.xsl"));
			Assert.StartsWith("Usage is DoXSLT", stderr);
			Assert.Equal(1, Run("-i", "missing.xml", "style.xsl"));
			Assert.Equal(1, Run("-i", "books.xml", "missing.xsl"));
			Assert.Equal(1, Run("-i", "books.xml", "style.xsl", "-o"));
			Assert.Equal(1, Run("-i", "books.xml", "style.xsl", "a=b=c"));
			// A spec that matches no files is an error, unlike the missing folder in
			// ListsFilesLastSpecFirst.
			Assert.Equal(1, Run("-f", "*.none", "style.xsl"));
			// An XML file that is not a stylesheet fails in the transform stage, which gives exit
			// code 2.
			Assert.Equal(2, Run("-i", "books.xml", "books.xml"));
		}
	}
}
