/*
 * The library's public front. Callers start creation or application through its static methods and
 * subscribe to its three events, which receive messages from the internal creator, applicator and
 * Utils. It also holds the patch folder name and extension that the creator and applicator both
 * use to lay out and find patch files.
 */
namespace XdeltaLibrary
{
    public delegate void InfoDelegate(XdeltaManager.XdeltaInfo message);
    public delegate void ErrorDelegate(string message);
    public delegate void progressDelegate(int progress);

    /// <summary>
    /// Public entry point; it forwards info, progress and error events from the creator, the
    /// applicator and Utils to its own static events.
    /// </summary>
    public static class XdeltaManager
    {
        static public event InfoDelegate outputData;
        static public event progressDelegate outputProgress;
        static public event ErrorDelegate outputError;

        /// <summary>
        /// Changing either value changes where patches are written and where they are looked up, so
        /// both sides always agree as long as they read these fields.
        /// </summary>
        static public string xdeltaFolder = "xdelta";
        static public string xdeltaExt = ".xdelta";

        /// <summary>
        /// Runs once, before the first access to any member of this class. The subscriptions are
        /// therefore wired before createXdelta or applyXdelta can run.
        /// </summary>
        static XdeltaManager()
        {
            XdeltaCreator.outputData += receiveInfoData;
            XdeltaCreator.outputError += receiveError;
            XdeltaApplicator.outputData += receiveInfoData;
            XdeltaApplicator.outputProgress += receiveProgress;
            XdeltaApplicator.outputError += receiveError;
            global::XdeltaCreator.Utils.outputData += receiveInfoData;
            global::XdeltaCreator.Utils.outputError += receiveError;
        }

        public struct XdeltaInfo
        {
            public string name;

            public XdeltaInfo(string _name)
            {
                name = _name;
            }
        }

        public static void createXdelta(string originalFolder, string modifyFolder, string outputFolder)
        {
            XdeltaCreator xdeltaCreator = new XdeltaCreator();
            xdeltaCreator.create(originalFolder, modifyFolder, outputFolder);
        }

        public static void applyXdelta(string originalFolder, string jsonFile, string outputFolder, bool verbose = true)
        {
            XdeltaApplicator xdeltaApplicator = new XdeltaApplicator();
            xdeltaApplicator.apply(originalFolder, jsonFile, outputFolder, verbose);
        }

        /// <summary>
        /// Returns the manifest's relative paths in stored order, without their hashes.
        /// </summary>
        public static List<string> getJsonData(string jsonPath)
        {
            return JsonEditor.getAllFiles(jsonPath);
        }

        private static void receiveInfoData(XdeltaInfo message)
        {
            outputData?.Invoke(message);
        }

        private static void receiveProgress(int progress)
        {
            outputProgress?.Invoke(progress);
        }

        private static void receiveError(string message)
        {
            outputError?.Invoke(message);
        }
    }
}
