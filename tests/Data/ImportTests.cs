/*
 * Tests of the import pipeline. Line formats turn text into one field dictionary per line, either
 * by piping it through an awk script run by a bundled awk program or by a regular expression.
 * Sources hand out streams through an optional preprocessor that unpacks gzip or zip data.
 * MemorySource lets a preprocessor run over byte arrays without files, and the GZip and Zip
 * helpers build compressed input in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Ionic.Zip;
using LPRCore.Import;
using Xunit;

namespace Tests.Data
{
    /// <summary>A source over byte arrays held in memory.</summary>
    public class MemorySource : Source
    {
        [XmlIgnore]
        public List<byte[]> Data = new List<byte[]>();

        public override IEnumerable<Stream> GetStream()
        {
            // Select is lazy, so each stream is made only when the sequence is enumerated, and
            // AddPreprocessor applies the configured preprocessor to that sequence.
            return AddPreprocessor(Data.Select(bytes => (Stream)new MemoryStream(bytes)));
        }
    }

    public class ImportTests
    {
        static string ReadAll(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Encoding.ASCII yields one byte per character, so text.Length is the byte count;
        /// disposing the GZipStream before ToArray writes the gzip trailer into the buffer.
        /// </summary>
        static byte[] GZip(string text)
        {
            MemoryStream buffer = new MemoryStream();
            using (var zip = new System.IO.Compression.GZipStream(buffer, System.IO.Compression.CompressionMode.Compress))
                zip.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
            return buffer.ToArray();
        }

        /// <summary>
        /// Arguments alternate entry name and entry text; a null password gives entries without
        /// encryption.
        /// </summary>
        static byte[] Zip(string password, params string[] namesAndTexts)
        {
            MemoryStream buffer = new MemoryStream();
            using (ZipFile zip = new ZipFile())
            {
                zip.Password = password;
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                    zip.AddEntry(namesAndTexts[i], namesAndTexts[i + 1]);
                zip.Save(buffer);
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// The first row reads every line of one repeat; the second takes only the first line out
        /// of 70000 repeats, so the caller stops while the awk side still has output pending, and
        /// the timeout turns a hang there into a failure.
        /// </summary>
        [Theory(Timeout = 30000)]
        [InlineData(int.MaxValue, 1)]
        [InlineData(1, 70000)]
        public async System.Threading.Tasks.Task AwkFormatRewritesLinesAndLeavesNoTempFiles(int taken, int repeats)
        {
            await System.Threading.Tasks.Task.Yield();
            // The script swaps the first two comma fields and upper-cases the plate; the GUID in
            // its trailing comment makes this run's script text unique, so the leftover-file check
            // cannot match another run.
            string script = "BEGIN { FS = \",\" } { print $2 \"|\" toupper($1) \"|\" $3 } # " + Guid.NewGuid();
            // The regex splits the awk output back into State, Plate and Camera, and the defaults
            // give an empty State the value CA and every row Source import.
            AwkFormat format = new AwkFormat("csv", @"^(?<State>[^|]*)\|(?<Plate>[^|]*)\|(?<Camera>.*)$", "State=CA;Source=import", null, script);
            HashSet<string> before = new HashSet<string>(Directory.GetFiles(Path.GetTempPath()));
            // The awk program as AwkFormat unpacks it (other files in the temp folder may be programs too).
            byte[] awk;
            using (Stream resource = typeof(AwkFormat).Assembly.GetManifestResourceStream("LPRCore.LPR.Importer.nawk.exe"))
            using (MemoryStream copy = new MemoryStream())
            {
                resource.CopyTo(copy);
                awk = copy.ToArray();
            }

            List<Dictionary<string, object>> rows;
            // A windows-1252 letter reaches toupper, and 70000 repeats overfill the pipe buffers
            // before the caller stops.
            string text = string.Concat(Enumerable.Repeat("ABC123,NY,Lane1\nmü 55,,Lane2\nxyz9,OR,Lane3\n", repeats));
            using (StreamReader input = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text))))
                rows = format.Execute(input).Take(taken).ToList();

            Assert.Equal(new[] { "ABC123|NY|Lane1|import", "Mü 55|CA|Lane2|import", "XYZ9|OR|Lane3|import" }.Take(taken),
                rows.Select(r => string.Join("|", r["Plate"], r["State"], r["Camera"], r["Source"])));
            // Any temp file that is new since the start and whose bytes equal the awk program or
            // the script fails the test; files that cannot be read are passed over.
            Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath()).Except(before),
                file => { try { byte[] data = File.ReadAllBytes(file); return data.SequenceEqual(awk) || Encoding.ASCII.GetString(data) == script; } catch (IOException) { return false; } });
        }

        [Fact]
        public void RegexFormatSkipsUnmatchedLinesAndKeepsOnlyNamedGroups()
        {
            // The test runs through a clone, which must keep pattern and defaults. AB12,x;OR gives
            // Plate AB12 and State OR, the unnamed groups being dropped; "not a plate" does not
            // match and is skipped; CD34; takes State TX from the defaults.
            RegexFormat format = (RegexFormat)new RegexFormat("plates", @"^(?<Plate>\w+)(,(\w*))?;(?<State>\w*)$", "State=TX").Clone();
            using (StreamReader input = new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes("AB12,x;OR\nnot a plate\nCD34;\n"))))
            {
                List<Dictionary<string, object>> rows = format.Execute(input).ToList();
                Assert.Equal(new[] { "Plate=AB12 State=OR", "Plate=CD34 State=TX" },
                    rows.Select(r => string.Join(" ", r.OrderBy(f => f.Key).Select(f => f.Key + "=" + f.Value))));
            }
        }

        [Fact]
        public void GZProcessorUnpacksEachStream()
        {
            MemorySource source = new MemorySource { PreProcessor = new GZProcessor(), Data = { GZip("first,line"), GZip("second") } };
            Assert.Equal(new[] { "first,line", "second" }, source.GetStream().Select(ReadAll));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("secret")]
        public void GZipProcessorReturnsTheSelectedEntryOfEachArchive(string password)
        {
            GZipProcessor processor = new GZipProcessor { CompressionPath = "data/reads.csv", FilePassword = password };
            byte[][] archives = { Zip(password, "other.txt", "no"), Zip(password, "other.txt", "no", "data/reads.csv", "ABC123,NY") };
            // The first archive lacks the entry and yields nothing; only the second one's entry
            // comes out, with or without a password.
            Assert.Equal(new[] { "ABC123,NY" }, processor.GetStream(archives.Select(a => (Stream)new MemoryStream(a))).Select(ReadAll));
        }

        [Fact]
        public void GZipProcessorThrowsWhenNoArchiveHoldsTheEntry()
        {
            GZipProcessor processor = new GZipProcessor { CompressionPath = "data/reads.csv" };
            Assert.Throws<FileNotFoundException>(() => processor.GetStream(new Stream[] { new MemoryStream(Zip(null, "other.txt", "no")) }).ToList());
        }

        [Fact]
        public void SourceKeepsStreamEncodingAndPreProcessorThroughXml()
        {
            MemorySource source = new MemorySource { StreamEncoding = Encoding.UTF8, PreProcessor = new GZProcessor() };
            XmlSerializer serializer = new XmlSerializer(typeof(MemorySource), new[] { typeof(GZProcessor) });
            StringWriter text = new StringWriter();
            serializer.Serialize(text, source);
            MemorySource back = (MemorySource)serializer.Deserialize(new StringReader(text.ToString()));

            Assert.Equal("utf-8", back.StreamEncoding.WebName);
            Assert.IsType<GZProcessor>(back.PreProcessor);
        }
    }
}
