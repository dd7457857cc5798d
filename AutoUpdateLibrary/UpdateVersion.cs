/*
 * Loads an update manifest and exposes each App element as an UpdateVersion with its patch list.
 * GetUpdateVersions parses the file once, and all returned objects share that one XmlDocument, so
 * edits through any of them change the same tree. SaveChange writes the whole document, including
 * every application's changes. Objects made with the parameterless constructor have no document or
 * element, so their properties throw and their edits are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Web;

namespace AutoUpdateLibrary
{
    public class UpdateVersion
    {
        /// <summary>
        /// This document is shared by every UpdateVersion loaded from the same file, and SaveChange
        /// writes it out.
        /// </summary>
        private XmlDocument doc;
        private XmlNodeList appNodes;
        private XmlElement appElement;

        /// <summary>
        /// Name, Arch and Version require their attributes to exist on the App element; the setters
        /// do not create them.
        /// </summary>
        public string Name
        {
            get
            {
                return this.appElement.Attributes["name"].Value;
            }
            set
            {
                this.appElement.Attributes["name"].Value = value;
            }
        }
        public string Arch
        {
            get
            {
                return this.appElement.Attributes["arch"].Value;
            }
            set
            {
                this.appElement.Attributes["arch"].Value = value;
            }
        }
        public Version Version
        {
            get
            {
                return new Version(this.appElement.Attributes["version"].Value);
            }
            set
            {
                this.appElement.Attributes["version"].Value = value.ToString();
            }
        }
        public string InstallerPath
        {
            get
            {
                // Returns null when the attribute is missing or blank; otherwise the value is
                // URL-decoded, so "setup%20x64.exe" becomes "setup x64.exe".
                if (this.appElement.Attributes["installer"] == null ||
                    string.IsNullOrWhiteSpace(this.appElement.Attributes["installer"].Value))
                {
                    return null;
                }
                return HttpUtility.UrlDecode(this.appElement.Attributes["installer"].Value);
            }
        }
        public string CRC
        {
            get
            {
                if (this.appElement.Attributes["crc"] == null ||
                    string.IsNullOrWhiteSpace(this.appElement.Attributes["crc"].Value))
                {
                    return null;
                }
                return this.appElement.Attributes["crc"].Value;
            }
        }
        /// <summary>
        /// Replaced by the list from UpdatePatch.GetUpdatePatch when loaded, which can be null if
        /// that call failed.
        /// </summary>
        public List<UpdatePatch> PatchList = new List<UpdatePatch>();

        /// <summary>
        /// 构造函数
        /// </summary>
        public UpdateVersion() { }

        /// <summary>
        /// 覆盖更新补丁（重复添加）
        /// </summary>
        /// <param name="patch"></param>
        /// <returns></returns>
        public bool OverwriteUpdatePatch(UpdatePatch patch)
        {
            try
            {
                if (this.appElement != null)
                {
                    // A patch matches on exact element name plus an Id compared
                    // case-insensitively, so "Core" and "core" count as the same patch.
                    IEnumerable<UpdatePatch> query = this.PatchList.Where(p => p.TagName.Equals(patch.TagName) && string.Equals(p.Id, patch.Id, StringComparison.InvariantCultureIgnoreCase));
                    if (query.Count() > 0)
                    {
                        query.First().Version = patch.Version;
                        // When the source patch lacks a path attribute, reading it yields the
                        // derived default, so the target then stores that default explicitly.
                        query.First().LocalPath = patch.LocalPath;
                        query.First().UpdatePath = patch.UpdatePath;
                        query.First().DownloadPath = patch.DownloadPath;
                        // A missing crc attribute on either side throws here, and the catch
                        // returns false after the earlier fields have already been changed.
                        query.First().CRC = patch.CRC;
                    }
                    else
                    {
                        //添加节点
                        XmlElement newElement = this.doc.CreateElement(patch.TagName);
                        // Every attribute is written explicitly, so the new element never lacks
                        // id, path, version, updatepath, downloadpath or crc.
                        XmlAttribute newId = this.doc.CreateAttribute("id");
                        XmlAttribute newPath = this.doc.CreateAttribute("path");
                        XmlAttribute newVer = this.doc.CreateAttribute("version");
                        XmlAttribute newUpdatePath = this.doc.CreateAttribute("updatepath");
                        XmlAttribute newDownloadPath = this.doc.CreateAttribute("downloadpath");
                        XmlAttribute newCRC = this.doc.CreateAttribute("crc");
                        newId.Value = patch.Id;
                        newPath.Value = patch.LocalPath;
                        newVer.Value = patch.Version.ToString();
                        newUpdatePath.Value = patch.UpdatePath;
                        newDownloadPath.Value = patch.DownloadPath;
                        newCRC.Value = patch.CRC;

                        newElement.Attributes.Append(newId);
                        newElement.Attributes.Append(newPath);
                        newElement.Attributes.Append(newVer);
                        newElement.Attributes.Append(newCRC);
                        newElement.Attributes.Append(newDownloadPath);
                        newElement.Attributes.Append(newUpdatePath);
                        // Appending puts the node into the shared document for SaveChange, and
                        // adding the wrapper to PatchList lets later calls match it.
                        this.appElement.AppendChild(newElement);
                        //添加至更新列表
                        this.PatchList.Add(new UpdatePatch(newElement));
                    }
                }
                // Also returns true when appElement is null, in which case nothing changes.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 保存更新文件
        /// </summary>
        /// <param name="xmlpath"></param>
        /// <returns></returns>
        public bool SaveChange(string xmlpath)
        {
            try
            {

                // Without a loaded document nothing is written, yet true is still returned; a Save
                // failure, such as an unwritable path, gives false.
                if (this.doc != null)
                {
                    this.doc.Save(xmlpath);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static List<UpdateVersion> GetUpdateVersions(string file)
        {
            try
            {
                List<UpdateVersion> versionList = new List<UpdateVersion>();
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                // App elements are found at any depth; a file without any yields an empty list,
                // not null.
                XmlNodeList appNodes = doc.GetElementsByTagName("App");
                if (appNodes.Count > 0)
                {
                    foreach (var item in appNodes)
                    {
                        UpdateVersion version = new UpdateVersion();
                        version.doc = doc;
                        version.appNodes = appNodes;
                        version.appElement = item as XmlElement;
                        version.PatchList = UpdatePatch.GetUpdatePatch(version.appElement);
                        versionList.Add(version);
                    }
                }
                return versionList;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + "\n" + ex.StackTrace);
                // Any load or parse failure is printed and written to UpdateLog.txt in the current
                // directory, replacing its earlier contents, and the method returns null.
                using (StreamWriter sw = new StreamWriter("UpdateLog.txt"))
                {
                    sw.WriteLine(ex.Message + "\n" + ex.StackTrace);
                }
                return null;
            }
        }
    }
}
