/*
 * Builds a patch set from an original folder and a modified copy of it. create clears any earlier
 * patch folder and manifest in the output and extracts xdelta3. It then walks every file under the
 * modified folder and encodes each one that has a counterpart at the same relative path in the
 * original folder. Each patch goes into the output's xdelta folder under that relative path with
 * the .xdelta extension. The originals whose patches succeeded are then hashed into the manifest
 * that XdeltaApplicator reads.
 */
using static XdeltaLibrary.XdeltaManager;

namespace XdeltaLibrary
{
    internal class XdeltaCreator
    {
        static public event InfoDelegate outputData;
        static public event ErrorDelegate outputError;

        public void create(string originalFolder, string modifyFolder, string outputFolder)
        {
            if (!Directory.Exists(modifyFolder))
            {
                outputError?.Invoke("No existe la carpeta " + modifyFolder);
                return;
            }

            // Old output is removed first so that no patch or manifest entry from an earlier run
            // remains for a file that is now gone.
            checkAndRemoveOldFiles(outputFolder);

            string[] files = Directory.GetFiles(modifyFolder, "*.*", SearchOption.AllDirectories);
            string program = global::XdeltaCreator.Utils.loadResource("XdeltaLibrary.Resources.xdelta3.exe");
            List<string> validOriginalFiles = new List<string>();
            foreach (string file in files)
            {
                // Maps a path by its place below the modified folder.
                string originalFile = Path.Combine(originalFolder, Path.GetRelativePath(modifyFolder, file));
                // Files that are new in the modified folder have no source to diff against. They
                // are skipped and never reach the manifest.
                if (!File.Exists(originalFile))
                {
                    outputError?.Invoke("El archivo " + originalFile + " no existe, por lo tanto no se puede crear el .xdelta");
                    continue;
                }

                string xdeltaOutput = getXdeltaOutput(file, modifyFolder, outputFolder);

                outputData?.Invoke(new XdeltaInfo("Creando archivo " + xdeltaOutput));
                if (!createPatch(program, originalFile, file, xdeltaOutput))
                {
                    outputError?.Invoke("No se pudo crear el archivo " + xdeltaOutput);
                    continue;
                }
                outputData?.Invoke(new XdeltaInfo("Archivo " + xdeltaOutput + " creado correctamente."));

                // The original's path is recorded because the manifest stores hashes of originals
                // for the applicator's check.
                validOriginalFiles.Add(originalFile);
            }
            
            JsonEditor.create(validOriginalFiles, outputFolder, originalFolder);
        }

        private static bool createPatch(string program, string origFile, string modFile, string outFile)
        {
            if (File.Exists(outFile))
                File.Delete(outFile);

            Directory.CreateDirectory(Path.GetDirectoryName(outFile));

            // Without -d, xdelta3 encodes: the difference from the source given after -s to the
            // modified file is written to outFile.
            string args = " -s \"" + origFile + "\" \"" + modFile + "\" \"" + outFile + "\"";

            // Runs without verbose, so xdelta3's own output lines are not relayed to the events.
            return global::XdeltaCreator.Utils.ProcessStart(program, args);
        }

        private string getXdeltaOutput(string path, string modFolder, string outFolder)
        {
            return Path.Combine(outFolder, XdeltaManager.xdeltaFolder, Path.GetRelativePath(modFolder, path)) + XdeltaManager.xdeltaExt;
        }

        private void checkAndRemoveOldFiles(string outFolder)
        {
            string xdeltaOutput = Path.Combine(outFolder, XdeltaManager.xdeltaFolder);
            if (Directory.Exists(xdeltaOutput))
                Directory.Delete(xdeltaOutput, true);

            string jsonOut = Path.Combine(outFolder, JsonEditor.jsonFile);
            if (File.Exists(jsonOut))
                File.Delete(jsonOut);
        }
    }
}
