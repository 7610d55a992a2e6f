/*
 * Gathers the files of a servicing package or component for copying. RecurseManifestHierarchy
 * finds a manifest, expands it when compressed, queues its catalog, the manifest and the matching
 * WinSxS folders in CopyList, then follows the assemblies it references. CopyFileList later copies
 * every queued entry under a target folder, expanding compressed files and setting delta and
 * header files aside in DeltaList and HeaderList instead of copying them. Expanded temp files
 * collect in the static TempFilesToDelete, which CleanupTempFiles deletes from disk once copying
 * is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace SafeEraseAgent
{
    public class SxsExtract
    {
        /// <summary>
        /// Static, so temp files from every instance collect here until CleanupTempFiles deletes
        /// them.
        /// </summary>
        static public List<string> TempFilesToDelete = new List<string>();

        /// <summary>
        /// While false, referenced assemblies whose language is "*" are not followed.
        /// </summary>
        private bool includeRes;
        /// <summary>
        /// Maps a source path, either a file or a WinSxS folder, to its destination name relative
        /// to the target path. It also serves as the visited set that stops the manifest walk.
        /// </summary>
        public Dictionary<string, string> CopyList = new Dictionary<string, string>();
        /// <summary>
        /// Source-to-target pairs that ProcessFile records instead of copying, left for the caller
        /// to handle.
        /// </summary>
        public Dictionary<string, string> DeltaList = new Dictionary<string, string>();
        public Dictionary<string, string> HeaderList = new Dictionary<string, string>();
        public List<string> missingDirectories = new List<string>();

        /// <summary>
        /// The first target recorded for a source wins, and later calls for the same source are
        /// ignored.
        /// </summary>
        private void CopyListAdd(string source, string target)
        {
            if (CopyList.ContainsKey(source)) return;
            CopyList.Add(source, target);
        }

        /// <summary>
        /// Reads only the first four characters through a text reader. A file shorter than that
        /// leaves '\0' in the buffer, so it matches no prefix.
        /// </summary>
        public bool IsCompressed(string filename)
        {
            char[] data = new char[4];
            using (var file = File.OpenText(filename))
            {
                file.Read(data, 0, 4);
            }
            string header = new string(data);
            if (header.StartsWith("DCM")) return true;
            if (header.StartsWith("DCN")) return true;
            if (header.StartsWith("DCS")) return true;
            if (header.StartsWith("PA30")) return true;
            return false;
        }

        private bool IsDelta(string filename)
        {
            char[] data = new char[4];
            using (var file = File.OpenText(filename))
            {
                file.Read(data, 0, 4);
            }
            string header = new string(data);
            if (header.StartsWith("DCD")) return true;
            return false;
        }

        private bool IsHeader(string filename)
        {
            char[] data = new char[4];
            using (var file = File.OpenText(filename))
            {
                file.Read(data, 0, 4);
            }
            string header = new string(data);
            if (header.StartsWith("DCH")) return true;
            return false;
        }

        /// <summary>
        /// Builds the Servicing\Packages file name. For example, "Pkg", "abc", "amd64", "neutral",
        /// "1.0" gives "Pkg~abc~amd64~~1.0", because "neutral" or "none" leaves the language field
        /// empty.
        /// </summary>
        private string CreatePackageId(string packageName, string publicKeyToken, string arch, string lang, string version)
        {
            string ret = packageName + "~" + publicKeyToken + "~" + arch + "~";
            if (!lang.Equals("neutral", StringComparison.InvariantCultureIgnoreCase) && !lang.Equals("none", StringComparison.InvariantCultureIgnoreCase)) ret += lang;
            ret += "~";
            ret += version;
            return ret;
        }

        /// <summary>
        /// Builds a WinSxS name pattern. For example, "x86", "Foo", "abc", version "*", language
        /// "neutral" gives "x86_Foo_abc_*_none_" followed by sixteen '?'. A name longer than 40
        /// characters is cut to its first 19 and last 19 characters joined by "..", which is 40 in
        /// total. Here an empty language becomes "none", unlike in CreatePackageId.
        /// </summary>
        private string CreateAssemblyIDWildcard(string packageName, string publicKeyToken, string arch, string lang, string version)
        {
            const string WILDCARD = "????????????????";
            string s = arch;
            s += "_";

            if (packageName.Length > 40)
                s = s + packageName.Substring(0, 19) + ".." + packageName.Substring(packageName.Length - 19, 19);
            else
                s += packageName;

            s += "_";
            s += publicKeyToken;
            s += "_";
            s += version;
            s += "_";

            if (string.IsNullOrWhiteSpace(lang) || lang.Equals("neutral", StringComparison.InvariantCultureIgnoreCase)) s += "none";
            else s += lang;

            s += "_";
            s += WILDCARD;
            return s;
        }

        private List<string> FindPossibleManifestFiles(string packageName, string publicKeyToken, string arch, string lang, string version)
        {
            // An exact .mum match is returned alone. Otherwise the pattern search in
            // winsxs\Manifests can return several manifests or none.
            string manifestPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Servicing\\Packages");
            string manifestFile = Path.Combine(manifestPath, CreatePackageId(packageName, publicKeyToken, arch, lang, version)) + ".mum";
            if (File.Exists(manifestFile)) return (new List<string> { manifestFile });

            var manifestFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "winsxs\\Manifests");
            var assemblyID = CreateAssemblyIDWildcard(packageName, publicKeyToken, arch, lang, version);

            return Directory.GetFiles(manifestFolder, assemblyID + ".manifest").ToList();
        }

        private void FindReferencedAssemblies(XmlDocument xml, string path)
        {
            // Each matched element must carry all five attributes, because a missing one makes the
            // Value access throw.
            var xmlDependent = xml.SelectNodes(path);
            foreach (XmlNode node in xmlDependent)
            {
                var assemblyName = node.Attributes["name"].Value;
                var assemblyPublicKeyToken = node.Attributes["publicKeyToken"].Value;
                var assemblyProcessorArchitecture = node.Attributes["processorArchitecture"].Value;
                var assemblyLanguage = node.Attributes["language"].Value;
                var assemblyVersion = node.Attributes["version"].Value;
                if (assemblyLanguage == "*" && includeRes == false) continue;
                // Mutual recursion. It ends because RecurseManifestHierarchy skips any manifest
                // already in CopyList.
                RecurseManifestHierarchy(assemblyName, assemblyPublicKeyToken, assemblyProcessorArchitecture, assemblyLanguage, assemblyVersion);
            }
        }

        /// <summary>
        /// Walks a manifest and everything it references, queuing manifests, catalogs and WinSxS
        /// folders into CopyList. A manifest already in CopyList is not walked again, so manifests
        /// that reference each other end the walk.
        /// </summary>
        public void RecurseManifestHierarchy(string packageName, string publicKeyToken, string arch, string lang, string version)
        {
            var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var winsxs = windir + "\\WinSxS";
            var manifestXmlDoc = new XmlDocument();

            bool isExtractedUpdate = false;
            List<string> possibleFiles = new List<string>();

            var assemblyIdentityPath = "//assembly/assemblyIdentity";
            // With only a name given, packageName is taken as the path of a manifest file, and its
            // copies are renamed update.mum and update.cat.
            if (string.IsNullOrWhiteSpace(publicKeyToken) && string.IsNullOrWhiteSpace(arch) && string.IsNullOrWhiteSpace(lang) && string.IsNullOrWhiteSpace(version))
            {
                isExtractedUpdate = true;
                if (File.Exists(packageName)) possibleFiles.Add(packageName);
            }
            else
            {
                possibleFiles = FindPossibleManifestFiles(packageName, publicKeyToken, arch, lang, version);
                isExtractedUpdate = false;
            }

            // When no manifest is found, the method returns without queuing anything.
            if (possibleFiles.Count == 0) return;

            foreach (var possibleFile in possibleFiles)
            {
                // Skipping manifests already queued prevents cycles and repeated work.
                if (CopyList.ContainsKey(possibleFile)) continue;
                var fileName = possibleFile;
                var srcFileName = "";
                var destFileName = "";

                // Only the XML is read from the expanded copy. CopyList keeps the original path,
                // so ProcessFile expands it again at copy time.
                if (IsCompressed(possibleFile))
                {
                    fileName = SxsExpand.Expand(possibleFile);
                    if (TempFilesToDelete.Contains(fileName) == false) TempFilesToDelete.Add(fileName);
                }
                manifestXmlDoc.Load(fileName);
                // Removing the default namespace lets the unprefixed XPath expressions match.
                // Without this, SelectSingleNode would return null for namespaced elements.
                manifestXmlDoc.InnerXml = manifestXmlDoc.InnerXml.Replace(@"xmlns=""urn:schemas-microsoft-com:asm.v3""", "");
                var definition = manifestXmlDoc.SelectSingleNode(assemblyIdentityPath);

                var assemblyName = definition.Attributes["name"].Value;
                var assemblyPublicKeyToken = definition.Attributes["publicKeyToken"].Value;
                var assemblyProcessorArchitecture = definition.Attributes["processorArchitecture"].Value;
                var assemblyLanguage = definition.Attributes["language"].Value;
                var assemblyVersion = definition.Attributes["version"].Value;

                FileInfo f = new System.IO.FileInfo(possibleFile);
                if (f.Extension.Equals(".mum", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The catalog is looked for beside the .mum under the same base name, and it
                    // is queued only if it exists.
                    srcFileName = possibleFile.Replace(".mum", ".cat");

                    if (isExtractedUpdate) destFileName = "update.cat";
                    else destFileName = new System.IO.FileInfo(srcFileName).Name;

                    if (File.Exists(srcFileName))
                    {
                        CopyListAdd(srcFileName, destFileName);
                    }
                }

                srcFileName = possibleFile;
                if (isExtractedUpdate) destFileName = "update.mum";
                else destFileName = new System.IO.FileInfo(srcFileName).Name;
                if (File.Exists(srcFileName))
                {
                    CopyListAdd(srcFileName, destFileName);
                }

                // Uses "*" for the version so that every installed version of this component's
                // folder is queued.
                ExtractPossibleAssemblyFolders(winsxs, CreateAssemblyIDWildcard(assemblyName, assemblyPublicKeyToken, assemblyProcessorArchitecture, assemblyLanguage, "*"));

                // Each of the four reference kinds, whether dependency, package, component or
                // driver, starts a new walk from its identity.
                FindReferencedAssemblies(manifestXmlDoc, "//assembly/dependency/dependentAssembly/assemblyIdentity");
                FindReferencedAssemblies(manifestXmlDoc, "//assembly/package/update/package/assemblyIdentity");
                FindReferencedAssemblies(manifestXmlDoc, "//assembly/package/update/component/assemblyIdentity");
                FindReferencedAssemblies(manifestXmlDoc, "//assembly/package/update/driver/assemblyIdentity");
            }
        }

        /// <summary>
        /// Run this after RecurseManifestHierarchy. Any key that is not an existing file is treated
        /// as a folder and copied with its whole tree.
        /// </summary>
        public void CopyFileList(string targetPath)
        {
            foreach (string file in CopyList.Keys)
            {
                if (File.Exists(file))
                {
                    ProcessFile(file, Path.Combine(targetPath, CopyList[file]));
                }
                else
                {
                    CopyFolder(file, Path.Combine(targetPath, CopyList[file]));
                }
            }
        }

        /// <summary>
        /// Entries may be files or directories, so both cases are checked. The list itself is not
        /// cleared.
        /// </summary>
        public static void CleanupTempFiles()
        {
            foreach (var file in TempFilesToDelete)
            {
                if (File.Exists(file)) File.Delete(file);
                if (Directory.Exists(file)) Directory.Delete(file, true);
            }
        }

        /// <summary>
        /// Compressed files are expanded and then copied, overwriting any existing target. Delta
        /// and header files are only recorded, and all other files are copied as they are.
        /// </summary>
        private void ProcessFile(string source, string target)
        {
            if (IsCompressed(source))
            {
                var sourceExpanded = SxsExpand.Expand(source);
                if (TempFilesToDelete.Contains(sourceExpanded) == false) TempFilesToDelete.Add(sourceExpanded);
                File.Copy(sourceExpanded, target, true);
            }
            else if (IsDelta(source)) DeltaList.Add(source, target);
            else if (IsHeader(source)) HeaderList.Add(source, target);
            else File.Copy(source, target, true);
        }

        /// <summary>
        /// Recreates the source tree under destFolder, passing every file through ProcessFile so
        /// that compressed, delta and header files are handled as well.
        /// </summary>
        private void CopyFolder(string sourceFolder, string destFolder)
        {
            if (!Directory.Exists(destFolder))
            {
                Directory.CreateDirectory(destFolder);
            }
            string[] files = Directory.GetFiles(sourceFolder);
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                if (name != null)
                {
                    string dest = Path.Combine(destFolder, name);
                    ProcessFile(file, dest);
                }
            }
            string[] folders = Directory.GetDirectories(sourceFolder);
            foreach (string folder in folders)
            {
                string name = Path.GetFileName(folder);
                if (name != null)
                {
                    string dest = Path.Combine(destFolder, name);
                    CopyFolder(folder, dest);
                }
            }
        }

        private string[] ExtractPossibleAssemblyFolders(string path, string wildcard)
        {
            // Matches folder names directly under WinSxS. Each match is queued with its own name
            // as the destination, so it lands at targetPath\name.
            var ret = Directory.GetDirectories(path, wildcard);
            if (ret.Length == 0) return ret;
            foreach (var dir in ret)
            {
                if (Directory.Exists(dir))
                {
                    var name = (new DirectoryInfo(dir)).Name;
                    CopyListAdd(dir, name);
                }
            }
            return ret;
        }
    }
}
