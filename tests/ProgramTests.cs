/*
 * Tests the XmlTransform executable end to end by starting it under mono in a temporary directory
 * and checking its exit code, console text and output file. Each test writes its XML and XSL
 * inputs with Write, starts the program with Run, and reads out.txt back with Output. Successful
 * runs exit with 0. Failures are expected to exit with 255 and leave a message on the console or
 * in the log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace XmlTransform.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// This is an opening fragment only: tests append templates and the closing stylesheet tag.
        /// It declares the msxsl and my namespaces used by the script tests, and its text output
        /// method keeps the output free of markup.
        /// </summary>
        const string Stylesheet = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" xmlns:msxsl=\"urn:schemas-microsoft-com:xslt\" xmlns:my=\"urn:my\"><xsl:output method=\"text\"/>";
        const string Plain = Stylesheet + "<xsl:template match=\"/\"><xsl:value-of select=\".\"/></xsl:template></xsl:stylesheet>";

        /// <summary>
        /// The initializer runs once per test-class instance, and xUnit creates a new instance for
        /// each test, so every test gets its own empty directory.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            // Creates the parent folders so that nested names such as second/part.xsl can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        (int Code, string Console) Run(params string[] args)
        {
            // Setting the working directory to dir makes the relative file arguments resolve
            // there. Only standard output is redirected.
            var start = new ProcessStartInfo("mono") { WorkingDirectory = dir, RedirectStandardOutput = true };
            // Climbs from the test binaries folder to the Debug net48 build of the program.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/XmlTransform.exe"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["MONO_IOMAP"] = "all";
            using var process = Process.Start(start);
            // Reads the output to the end before waiting for exit, so a full pipe cannot block the
            // child while the test is waiting on it.
            string console = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, console);
        }

        /// <summary>
        /// Encoding.Unicode is UTF-16 little-endian, and the byte order mark is dropped when the
        /// file is read.
        /// </summary>
        string Output() => File.ReadAllText(Path.Combine(dir, "out.txt"), Encoding.Unicode);

        [Fact]
        public void TransformRunsScriptAndWritesUtf16()
        {
            Write("in.xml", "<items><item>2</item><item>5</item></items>");
            Write("style.xsl", Stylesheet + "<msxsl:script language=\"C#\" implements-prefix=\"my\">public double Square(double x) { return x * x; }</msxsl:script>"
                + "<xsl:template match=\"item\">[<xsl:value-of select=\"my:Square(.)\"/>]</xsl:template></xsl:stylesheet>");

            Assert.Equal(0, Run("in.xml", "style.xsl", "out.txt").Code);
            // FF FE is the UTF-16 little-endian byte order mark.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(Path.Combine(dir, "out.txt"))[..2]);
            // Squaring the items 2 and 5 gives 4 and 25.
            Assert.Equal("[4][25]", Output());
        }

        [Fact]
        public void SearchPathsFindIncludedStylesheet()
        {
            Write("in.xml", "<a/>");
            Write("style.xsl", Stylesheet + "<xsl:include href=\"part.xsl\"/></xsl:stylesheet>");
            Write("second/part.xsl", Stylesheet + "<xsl:template match=\"/\">included</xsl:template></xsl:stylesheet>");

            // The first search directory does not exist, so the include must still be found in the
            // second one.
            Assert.Equal(0, Run("in.xml", "style.xsl", "out.txt", "-search_paths", Path.Combine(dir, "first") + ";" + Path.Combine(dir, "second")).Code);
            Assert.Equal("included", Output());
        }

        [Fact]
        public void IgnoreXsdTurnsOffInternalEntities()
        {
            Write("in.xml", "<!DOCTYPE a [<!ENTITY e \"expanded\">]><a>&e;</a>");
            Write("plain.xsl", Plain);

            Assert.Equal(0, Run("in.xml", "plain.xsl", "out.txt").Code);
            Assert.Equal("expanded", Output());

            // With -Ignore_Xsd the same internal entity is reported as undeclared.
            var (code, console) = Run("in.xml", "plain.xsl", "out.txt", "-Ignore_Xsd");
            Assert.Equal(255, code);
            Assert.Contains("undeclared entity", console);
        }

        [Fact]
        public void CachePathsFindDtdByNameThenByHashedNameAndReportMissingInput()
        {
            Write("dtd.xml", "<!DOCTYPE books SYSTEM \"books.dtd\"><books>&pub;</books>");
            Write("hash.xsl", Stylesheet + "<msxsl:script language=\"C#\" implements-prefix=\"my\">public int Hash() { return new System.Uri(System.IO.Path.GetFullPath(\"dtd.xml\")).GetHashCode(); }</msxsl:script>"
                + "<xsl:template match=\"/\"><xsl:value-of select=\".\"/>|<xsl:value-of select=\"my:Hash()\"/></xsl:template></xsl:stylesheet>");
            string dtd = Write("first/books.dtd", "<!ENTITY pub \"Publisher\">");
            string[] args = { "dtd.xml", "hash.xsl", "out.txt", "-cache_paths", Path.Combine(dir, "first") + ";" + Path.Combine(dir, "second") };

            Assert.Equal(0, Run(args).Code);
            string output = Output();
            Assert.StartsWith("Publisher|", output);

            Directory.CreateDirectory(Path.Combine(dir, "second"));
            // Renames the DTD with the hash printed by the first run as a prefix and moves it to
            // the second cache path. A second run must then give identical output through the
            // hashed name alone.
            File.Move(dtd, Path.Combine(dir, "second", output.Split('|')[1] + "books.dtd"));
            Assert.Equal(0, Run(args).Code);
            Assert.Equal(output, Output());

            // A missing input file must fail with 255 and name the file on the console.
            var (code, console) = Run("nothere.xml", "hash.xsl", "out.txt", "-cache_paths", Path.Combine(dir, "first"));
            Assert.Equal(255, code);
            Assert.Contains("nothere.xml", console);
        }

        [Fact]
        public void MissingArgumentsPrintReport()
        {
            // A single argument leaves the stylesheet and output path missing.
            var (code, console) = Run("in.xml");

            Assert.Equal(255, code);
            Assert.Contains("Unable to parse XSL", console);
            Assert.Contains("Details:", console);
        }

        [Fact]
        public void LogFileTakesReportOfCompileAndTransformErrors()
        {
            Write("in.xml", "<a/>");
            Write("bad.xsl", Stylesheet + "<xsl:template match=\"/\"><xsl:value-of select=\"a[[\"/></xsl:template></xsl:stylesheet>");
            Write("miss.xsl", Stylesheet + "<xsl:template match=\"/\"><xsl:value-of select=\"document('missing.xml')\"/></xsl:template></xsl:stylesheet>");
            string log = Path.Combine(dir, "err.log");

            var (code, console) = Run("in.xml", "bad.xsl", "out.txt", "-log_file", log);
            Assert.Equal(255, code);
            // With -log_file the report goes to the log file instead, so the console stays empty.
            Assert.Equal("", console);
            // The pattern keeps the program's own spelling "occured" so it matches the text.
            Assert.Matches("Error occured in file:.*bad.xsl at Line 1", File.ReadAllText(log));

            // The same log file is reused here for a runtime error from document() rather than a
            // compile error.
            Assert.Equal(255, Run("in.xml", "miss.xsl", "out.txt", "-log_file", log).Code);
            Assert.Contains("missing.xml", File.ReadAllText(log));
        }
    }
}
