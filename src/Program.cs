/*
 * Command-line tool that applies an XSLT stylesheet to an XML file and writes the result as UTF-16
 * text. The XML path, stylesheet path and output path come first, followed by case-insensitive
 * flags. The flags choose whether DTDs are ignored, which resolvers the readers use, where errors
 * are logged and whether the output is started afterwards. Any exception, including missing
 * arguments, goes through the catch block and ends the process with exit code -1.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.IO;

namespace XmlTransform
{
    class Program
    {
        static void Main(string[] args)
        {
            // Declared outside the try so the catch block can still see the log file chosen by
            // -log_file.
            string output_path = "";

            try
            {
                // Fewer than three arguments throws IndexOutOfRangeException here, which lands in
                // the catch.
                string xml = args[0];
                string xsl = args[1];
                string output = args[2];
                bool display_results = false;
                bool ignore_xsd = false;

                string cache_paths = "";
                string search_paths = "";

                if (args.Length > 3)
                {
                    // Flags that take a value consume the next argument by advancing i; such a
                    // flag given last is ignored. Unknown arguments are skipped silently.
                    for (int i = 3; i < args.Length; i++)
                    {
                        string lower_case = args[i].ToLower();

                        if (lower_case == "-display_results")
                            display_results = true;

                        else if (lower_case == "-cache_paths")
                        {
                            if ((i + 1) <= (args.Length - 1))
                            {
                                cache_paths = args[i + 1];
                                i++;
                            }
                        }
                        else if (lower_case == "-log_file")
                        {
                            if ((i + 1) <= (args.Length - 1))
                            {
                                output_path = args[i + 1];
                                i++;
                            }
                        }
                        else if (lower_case == "-ignore_xsd")
                        {
                            ignore_xsd = true;
                        }
                        else if (lower_case == "-search_paths")
                        {
                            if ((i + 1) <= (args.Length - 1))
                            {
                                search_paths = args[i + 1];
                                i++;
                            }
                        }
                    }
                }

                XmlTextReader reader = new XmlTextReader(xsl);
              
                if (ignore_xsd)
                {
                    reader.DtdProcessing = DtdProcessing.Ignore;
                    reader.XmlResolver = null;
                }

                XmlTextReader xmlInput = new XmlTextReader(xml);

                // Passing false overwrites any existing output file.
                TextWriter tw = new StreamWriter(output, false, System.Text.Encoding.Unicode);

                if (ignore_xsd)
                {
                    reader.DtdProcessing = DtdProcessing.Ignore;
                    reader.XmlResolver = null;
                    xmlInput.DtdProcessing = DtdProcessing.Ignore;
                    xmlInput.XmlResolver = null;
                }
                else if (cache_paths != "")
                {
                    string[] paths = cache_paths.Split(';');
                    reader.XmlResolver = new LocalCacheResolver(paths);
                    xmlInput.XmlResolver = new LocalCacheResolver(paths);
                }

                var t = new XslCompiledTransform();
                var u = new MyXmlUrlResolver(search_paths);
                // Enables the document() function and embedded script blocks in the stylesheet.
                var s = new XsltSettings(true, true);

                // This resolver handles references made from the stylesheet, such as includes and
                // imports, and falls back to the search paths.
                t.Load(reader, s, u);
                t.Transform(xmlInput, null, tw);


                // Flushing and closing puts the whole result on disk before -display_results may
                // start it.
                tw.Flush();
                tw.Close();

                if (display_results)
                    System.Diagnostics.Process.Start(output);
                

            }

            catch (Exception xe)
            {
                StringBuilder log_data = new StringBuilder();

                log_data.AppendLine("Unable to parse XSL :  ");

                // Only XSLT errors carry a source URI, line and position.
                if (xe is XsltException)
                {
                    XsltException xslt = (XsltException)xe;
                    log_data.AppendLine("Error occured in " + xslt.SourceUri + " at Line " + xslt.LineNumber + ", position " + xslt.LinePosition);
                }

                log_data.AppendLine();
                log_data.AppendLine("Details:");
                log_data.AppendLine(BuildException(xe).ToString());

                // The log file is overwritten, not appended to.
                if (output_path.Length != 0)
                    File.WriteAllText(output_path, log_data.ToString());
                else
                    Console.WriteLine(log_data.ToString());

                System.Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Collects the message of the exception and of each inner exception, one per line with the
        /// outermost first, by recursing down the InnerException chain.
        /// </summary>
        private static StringBuilder BuildException(Exception e)
        {
            StringBuilder error_string = new StringBuilder();
            error_string.AppendLine(e.Message);

            if (e.InnerException != null)
                error_string.AppendLine(BuildException(e.InnerException).ToString());

            return error_string;
        }
    }
}
