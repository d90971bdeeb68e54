/*
 * Rebuilds modified files from an original folder and a patch set described by a manifest. apply
 * checks that the manifest and the xdelta folder beside it exist. It then rejects any listed path
 * that would leave the output, original or patch folder, and verifies the originals against their
 * recorded MD5 before any patch runs. Only then does it extract xdelta3, decode each patch into
 * the output folder, report progress and delete the executable. Messages go out through static
 * events that XdeltaManager relays.
 */
using XdeltaCreator;
using static XdeltaLibrary.XdeltaManager;

namespace XdeltaLibrary
{
    internal class XdeltaApplicator
    {
        static public event InfoDelegate outputData;
        static public event progressDelegate outputProgress;
        static public event ErrorDelegate outputError;

        public void apply(string originalFolder, string jsonFile, string outputFolder, bool verbose = true)
        {
            if (!File.Exists(jsonFile))
            {
                outputError?.Invoke("No existe el archivo " + jsonFile);
                return;
            }

            // Swaps the manifest's file name for the patch folder name, so "set/data.json" gives
            // "set/xdelta".
            string xdeltaFolder = jsonFile.Replace(Path.GetFileName(jsonFile), XdeltaManager.xdeltaFolder);
            if (!Directory.Exists(xdeltaFolder))
            {
                outputError?.Invoke("No existe la carpeta " + xdeltaFolder);
                return;
            }

            List<JsonEditor.FileData> fileDatas = JsonEditor.load(jsonFile);

            string xdeltaBase = Path.Combine(Path.GetDirectoryName(jsonFile), XdeltaManager.xdeltaFolder);
            foreach (JsonEditor.FileData fileData in fileDatas)
            {
                // All three checks run for every entry before any file is touched. A single
                // escaping path such as "../x" aborts the whole run.
                if (!isInsideFolder(outputFolder, fileData.path) ||
                    !isInsideFolder(originalFolder, fileData.path) ||
                    !isInsideFolder(xdeltaBase, fileData.path + XdeltaManager.xdeltaExt))
                {
                    outputError?.Invoke("Ruta no válida en " + jsonFile + ": " + fileData.path);
                    return;
                }
            }

            outputData?.Invoke(new XdeltaInfo("Comprobando Md5 de los archivos..."));
            // A missing or mismatched original stops the run here, before xdelta3 is extracted.
            if (!checkFilesAndMd5(fileDatas, jsonFile, originalFolder))
                return;

            string currentProgram = Utils.loadResource("XdeltaLibrary.Resources.xdelta3.exe");
            // Each step reports the share of listed files applied so far: 3 files give 33, 66, 100.
            int appliedFiles = 0;
            foreach (JsonEditor.FileData fileData in fileDatas)
            {
                // The patch path is checked again for each entry, because checkFilesAndMd5 only
                // reports missing patches and carries on.
                string xdeltaFile = getXdeltaPath(jsonFile, fileData.path);
                if (!File.Exists(xdeltaFile))
                {
                    outputError?.Invoke("No existe el archivo " + xdeltaFile);
                    continue;
                }

                string newFile = Path.Combine(outputFolder, fileData.path);
                string origFile = Path.Combine(originalFolder, fileData.path);
                outputData?.Invoke(new XdeltaInfo("Creando archivo " + Path.GetFileName(newFile)));

                if (!applyPatch(currentProgram, origFile, xdeltaFile, newFile, verbose))
                {
                    outputError?.Invoke("No se pudo crear el archivo " + Path.GetFileName(newFile));
                    continue;
                }

                appliedFiles++;
                outputProgress?.Invoke(appliedFiles * 100 / fileDatas.Count);
            }

            File.Delete(currentProgram);
        }

        private static bool checkFilesAndMd5(List<JsonEditor.FileData> fileDatas, string jsonFile, string originalFolder)
        {
            // A missing patch file is reported but not fatal. A missing or changed original
            // returns false at the first such entry.
            foreach (JsonEditor.FileData fileData in fileDatas)
            {
                string xdeltaFile = getXdeltaPath(jsonFile, fileData.path);
                if (!File.Exists(xdeltaFile))
                {
                    outputError?.Invoke("No existe el archivo " + xdeltaFile);
                    continue;
                }

                string origFile = Path.Combine(originalFolder, fileData.path);
                if (!File.Exists(origFile))
                {
                    outputError?.Invoke("No existe el archivo " + origFile);
                    return false;
                }

                if (!Utils.checkMD5(origFile, fileData.md5))
                {
                    outputError?.Invoke("El archivo " + origFile + " no coincide el Md5");
                    return false;
                }
            }
            return true;
        }

        private static bool applyPatch(string program, string origFile, string xdeltaFile, string outFile, bool verbose = true)
        {
            // An existing target is not overwritten. For example, "a/b.txt" becomes "a/b_New.txt".
            if (File.Exists(outFile))
                outFile = Path.Combine(Path.GetDirectoryName(outFile), Path.GetFileNameWithoutExtension(outFile) + "_New" + Path.GetExtension(outFile));

            // Creates any subfolders of the entry's relative path that do not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(outFile));

            // -d decodes and -s names the source the patch was made against. Each path is quoted
            // so that spaces survive.
            string args = " -d -s \"" + origFile + "\" \"" + xdeltaFile + "\" \"" + outFile + "\"";

            return Utils.ProcessStart(program, args, verbose);
        }

        private static void progressXdelta(int progress)
        {
            outputProgress?.Invoke(progress);
        }

        private static bool isInsideFolder(string baseFolder, string relativePath)
        {
            // An empty base counts as the current directory. Both paths are made absolute so that
            // ".." segments are resolved before the comparison.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            // The trailing separator keeps a sibling such as "C:\out2" from passing as inside
            // "C:\out". The prefix test ignores case.
            string prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        private static string getXdeltaPath(string jsonFile, string file)
        {
            // For "sub/a.bin" beside "set/data.json" this gives "set/xdelta/sub/a.bin.xdelta",
            // which matches where XdeltaCreator writes patches.
            return Path.Combine(Path.GetDirectoryName(jsonFile), XdeltaManager.xdeltaFolder, file) + XdeltaManager.xdeltaExt;
        }
    }
}
