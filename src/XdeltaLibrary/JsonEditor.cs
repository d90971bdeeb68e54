/*
 * Keeps the manifest that ties a patch set to its source files: a JSON array of objects, each
 * holding a path relative to the original folder and that file's MD5. create writes it into the
 * output folder under the name in jsonFile once patches are built. load and getAllFiles read it
 * back, the first with hashes for the applicator's checks and the second with paths only.
 */
using Newtonsoft.Json;

namespace XdeltaLibrary
{
    internal class JsonEditor
    {
        public static string jsonFile = "data.json";

        public struct FileData
        {
            public string path;
            public string md5;
        }

        public static void create(List<string> listFiles, string output, string originalFolder)
        {
            List<FileData> fileData = new List<FileData>();

            foreach (string file in listFiles)
            {
                // Paths that do not exist are left out without a message, so the manifest holds
                // only files that could be hashed.
                if (File.Exists(file))
                {
                    FileData data = new FileData();
                    data.path = getFilePath(file, originalFolder);
                    data.md5 = global::XdeltaCreator.Utils.getMD5(file);
                    fileData.Add(data);
                }
            }

            File.WriteAllText(Path.Combine(output, jsonFile), JsonConvert.SerializeObject(fileData, Formatting.Indented));
        }

        public static List<FileData> load(string path)
        {
            return JsonConvert.DeserializeObject<List<FileData>>(File.ReadAllText(path));
        }

        public static List<string> getAllFiles(string path)
        {
            List<string> filePath = new List<string>();
            var data = JsonConvert.DeserializeObject<List<FileData>>(File.ReadAllText(path));
            foreach (var d in data)
            {
                filePath.Add(d.path);
            }
            return filePath;
        }

        private static string getFilePath(string originalPath, string originalFolder)
        {
            // The path below the original folder, whether or not the folder ends in a separator.
            return Path.GetRelativePath(originalFolder, originalPath);
        }
    }
}
