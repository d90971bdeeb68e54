/*
 * Exercises XdeltaManager end to end on small text trees in a fresh temporary folder per test:
 * orig holds a.txt, sub/b.txt and d.txt, and mod changes all three and adds c.txt. The constructor
 * hooks list-collecting handlers onto the manager's static events and Dispose unhooks them, so
 * each assertion reads only messages raised during its own test. Most tests first build a patch
 * set with create, then apply it, list its data.json, or damage an input and check the reported
 * errors and outputs.
 */
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using XdeltaLibrary;
using Xunit;

// The tests share the extracted tempP.exe in the working folder and XdeltaManager's static events.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XdeltaLibrary.Tests
{
    public class XdeltaManagerTests : IDisposable
    {
        private readonly string root = Directory.CreateTempSubdirectory("xdelta").FullName;
        private readonly List<string> infos = new List<string>();
        private readonly List<string> errors = new List<string>();
        private readonly List<int> progress = new List<int>();

        public XdeltaManagerTests()
        {
            XdeltaManager.outputData += onData;
            XdeltaManager.outputError += onError;
            XdeltaManager.outputProgress += onProgress;
            write("orig/a.txt", "uno");
            write("orig/sub/b.txt", "dos");
            write("orig/d.txt", "cuatro");
            write("mod/a.txt", "uno modificado");
            write("mod/sub/b.txt", "dos modificado");
            write("mod/d.txt", "cuatro modificado");
            write("mod/c.txt", "tres");
        }

        /// <summary>
        /// Unhooking matters because the events are static: a handler left behind would keep every
        /// earlier test instance receiving messages.
        /// </summary>
        public void Dispose()
        {
            XdeltaManager.outputData -= onData;
            XdeltaManager.outputError -= onError;
            XdeltaManager.outputProgress -= onProgress;
            Directory.Delete(root, true);
        }

        private void onData(XdeltaManager.XdeltaInfo message) => infos.Add(message.name);
        private void onError(string message) => errors.Add(message);
        private void onProgress(int value) => progress.Add(value);

        private string at(string path) => Path.Combine(root, path);

        private void write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(at(path)));
            File.WriteAllText(at(path), text);
        }

        private void create()
        {
            XdeltaManager.createXdelta(at("orig"), at("mod"), at("out"));
            // Clearing infos and errors after creation leaves only the messages from the step
            // under test; progress is not cleared.
            infos.Clear();
            errors.Clear();
        }

        [Fact]
        public void createWritesPatchesAndListOfOriginals()
        {
            // Run from the folders' parent with relative names, one with a trailing separator,
            // beside a stale tempP.exe, with a path that repeats a folder name and a link that
            // xdelta3 cannot read.
            write("tempP.exe", "no es xdelta3");
            // orig/orig/mod.txt puts the name orig inside the orig tree, and mod/e.txt is a
            // symbolic link to a target that does not exist.
            write("orig/orig/mod.txt", "cinco");
            write("mod/orig/mod.txt", "cinco modificado");
            write("orig/e.txt", "seis");
            File.CreateSymbolicLink(at("mod/e.txt"), at("ninguno"));
            string current = Directory.GetCurrentDirectory();
            // The working directory is process-wide, so it is restored in finally even when
            // createXdelta throws.
            Directory.SetCurrentDirectory(root);
            try
            {
                XdeltaManager.createXdelta("orig/", "mod", "out");
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }

            Assert.True(File.Exists(at("out/xdelta/a.txt.xdelta")));
            Assert.True(File.Exists(at("out/xdelta/sub/b.txt.xdelta")));
            Assert.True(File.Exists(at("out/xdelta/orig/mod.txt.xdelta")));
            // c.txt exists only in mod, so no patch is made and the error names orig/c.txt as
            // missing.
            Assert.False(File.Exists(at("out/xdelta/c.txt.xdelta")));
            Assert.Contains(errors, e => e.Contains(Path.Combine("orig", "c.txt")) && e.Contains("no existe"));
            Assert.Contains("No se pudo crear el archivo " + Path.Combine("out", "xdelta", "e.txt.xdelta"), errors);
            Assert.DoesNotContain(infos, i => i.Contains("e.txt.xdelta creado"));
            // data.json is an array of objects with path and md5; keys use forward slashes, and
            // neither c.txt nor the failed e.txt is listed.
            var listed = JArray.Parse(File.ReadAllText(at("out/data.json")))
                .ToDictionary(entry => (string)entry["path"], entry => (string)entry["md5"]);
            Assert.Equal(new[] { "a.txt", "d.txt", "orig/mod.txt", "sub/b.txt" }, listed.Keys.Order(StringComparer.Ordinal));
            Assert.Equal(Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(at("orig/sub/b.txt")))), listed["sub/b.txt"]);
        }

        [Fact]
        public void applyRebuildsModifiedFiles()
        {
            create();

            XdeltaManager.applyXdelta(at("orig"), at("out/data.json"), at("new"), true);

            foreach (string file in new[] { "a.txt", "sub/b.txt", "d.txt" })
                Assert.Equal(File.ReadAllBytes(at("mod/" + file)), File.ReadAllBytes(at("new/" + file)));
            Assert.Empty(errors);
            Assert.DoesNotContain(infos, string.IsNullOrEmpty);
            // Three files give integer percentages after each: 1 of 3 is 33, 2 of 3 is 66, 3 of 3
            // is 100.
            Assert.Equal(new[] { 33, 66, 100 }, progress);
        }

        [Fact]
        public void applyForwardsXdelta3Complaints()
        {
            create();
            // Cutting the patch to 10 bytes makes xdelta3 fail, and both its own message and the
            // library's error for a.txt are expected.
            using (FileStream patch = File.OpenWrite(at("out/xdelta/a.txt.xdelta")))
                patch.SetLength(10);

            XdeltaManager.applyXdelta(at("orig"), at("out/data.json"), at("new"), true);

            Assert.Contains(errors, e => e.StartsWith("xdelta3: nothing to output"));
            Assert.Contains("No se pudo crear el archivo a.txt", errors);
        }

        [Fact]
        public void eachCreateReportsEachMessageOnce()
        {
            XdeltaManager.createXdelta(at("orig"), at("mod"), at("out"));
            XdeltaManager.createXdelta(at("orig"), at("mod"), at("out"));

            // Two identical runs must yield each distinct message exactly twice, so no message is
            // raised twice in one run.
            Assert.All(infos.Concat(errors).GroupBy(message => message), group => Assert.Equal(2, group.Count()));
        }

        [Fact]
        public void getJsonDataListsPaths()
        {
            create();

            List<string> paths = XdeltaManager.getJsonData(at("out/data.json"));

            paths.Sort(StringComparer.Ordinal);
            Assert.Equal(new[] { "a.txt", "d.txt", "sub/b.txt" }, paths);
        }

        [Theory]
        [InlineData("json", "No existe el archivo")]
        [InlineData("path", "Ruta no válida")]
        [InlineData("md5", "no coincide el Md5")]
        public void applyStopsBeforeWritingOnBadInput(string fault, string message)
        {
            create();
            string json = at("out/data.json");
            if (fault == "json")
                json = at("out/missing.json");
            if (fault == "path")
                File.WriteAllText(json, "[{\"path\":\"a.txt\",\"md5\":\"\"},{\"path\":\"../x\",\"md5\":\"\"}]");
            if (fault == "md5")
                File.AppendAllText(at("orig/a.txt"), "!");

            XdeltaManager.applyXdelta(at("orig"), json, at("new"), true);

            Assert.Contains(errors, e => e.Contains(message));
            // Each fault must be caught before the output folder is created at all.
            Assert.False(Directory.Exists(at("new")));
        }
    }
}
