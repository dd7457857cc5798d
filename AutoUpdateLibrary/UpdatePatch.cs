/*
 * Wraps one patch element of an update manifest and reads and writes its attributes directly on
 * that XML node, so every change lands in the owning document. GetUpdatePatch builds one wrapper
 * for each File element beneath an application element, and UpdateVersion keeps that list and
 * later saves the shared document. When their attribute is absent or blank, the three path
 * properties fall back to a name built from Id and Version. Id, Version and CRC expect their
 * attributes to exist already.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace AutoUpdateLibrary
{
    public class UpdatePatch
    {
        public String TagName
        {
            get
            {

                // This is the element name, which OverwriteUpdatePatch compares together with Id
                // to decide whether a patch already exists.
                return this.patchNode.Name;
            }
        }
        public String Id
        {
            get
            {
                return this.patchNode.Attributes["id"].Value;
            }
            set
            {
                this.patchNode.Attributes["id"].Value = value;
            }
        }
        public Version Version
        {
            get
            {
                // The value is parsed on every read, so text that System.Version cannot parse,
                // such as a lone "1", throws here.
                return new Version(this.patchNode.Attributes["version"].Value);
            }
            set
            {
                this.patchNode.Attributes["version"].Value = value.ToString();
            }
        }
        public String LocalPath
        {
            get
            {
                // Fallback example: Id "core" with version 1.2.3 gives ".\core_123", a relative
                // path; UpdatePath and DownloadPath use the same rule.
                if (this.patchNode.Attributes["path"] == null || string.IsNullOrWhiteSpace(this.patchNode.Attributes["path"].Value))
                {
                    return ".\\" + this.Id + "_" + this.Version.ToString().Replace(".", "");
                }
                else
                {
                    return this.patchNode.Attributes["path"].Value;
                }
            }
            set
            {
                // The attribute is created on first assignment, so an element that lacked it can
                // still be given a path.
                if (this.patchNode.Attributes["path"] == null)
                {
                    this.patchNode.Attributes.Append(this.patchNode.OwnerDocument.CreateAttribute("path"));
                }
                this.patchNode.Attributes["path"].Value = value;
            }
        }
        public String UpdatePath
        {
            get
            {
                if (this.patchNode.Attributes["updatepath"] == null || string.IsNullOrWhiteSpace(this.patchNode.Attributes["updatepath"].Value))
                {
                    return ".\\" + this.Id + "_" + this.Version.ToString().Replace(".", "");
                }
                else
                {
                    return this.patchNode.Attributes["updatepath"].Value;
                }
            }
            set
            {
                if (this.patchNode.Attributes["updatepath"] == null)
                {
                    this.patchNode.Attributes.Append(this.patchNode.OwnerDocument.CreateAttribute("updatepath"));
                }
                this.patchNode.Attributes["updatepath"].Value = value;
            }
        }
        public String DownloadPath
        {
            get
            {
                if (this.patchNode.Attributes["downloadpath"] == null || string.IsNullOrWhiteSpace(this.patchNode.Attributes["downloadpath"].Value))
                {
                    return ".\\" + this.Id + "_" + this.Version.ToString().Replace(".", "");
                }
                else
                {
                    return this.patchNode.Attributes["downloadpath"].Value;
                }
            }
            set
            {
                if (this.patchNode.Attributes["downloadpath"] == null)
                {
                    this.patchNode.Attributes.Append(this.patchNode.OwnerDocument.CreateAttribute("downloadpath"));
                }
                this.patchNode.Attributes["downloadpath"].Value = value;
            }
        }
        public String CRC
        {
            get
            {
                // The crc attribute must already exist; unlike the path properties, there is no
                // fallback and no creation.
                return this.patchNode.Attributes["crc"].Value;
            }
            set
            {
                this.patchNode.Attributes["crc"].Value = value;
            }
        }

        /// <summary>
        /// Null after the parameterless constructor until GetUpdatePatch assigns it; every property
        /// dereferences it.
        /// </summary>
        private XmlNode patchNode;

        /// <summary>
        /// 下载是否完成
        /// </summary>
        public bool DownloadCompleted = false;
        /// <summary>
        /// 更新是否完成
        /// </summary>
        public bool ApplyCompleted = false;

        /// <summary>
        /// 构造函数
        /// </summary>
        public UpdatePatch() { }

        /// <summary>
        /// OverwriteUpdatePatch uses this to wrap an element it has just appended.
        /// </summary>
        public UpdatePatch(XmlElement node)
        {
            this.patchNode = node;
        }

        /// <summary>
        /// GetElementsByTagName searches all descendants, so File elements at any depth under the
        /// App element are included in document order; an App with none yields an empty list.
        /// </summary>
        public static List<UpdatePatch> GetUpdatePatch(XmlElement appElement)
        {
            try
            {
                List<UpdatePatch> patchlist = new List<UpdatePatch>();
                XmlNodeList patchNodes = appElement.GetElementsByTagName("File");
                foreach (var item in patchNodes)
                {
                    UpdatePatch patch = new UpdatePatch();
                    patch.patchNode = item as XmlNode;
                    patchlist.Add(patch);
                }
                return patchlist;
            }
            catch (Exception)
            {

                // Any failure, such as a null appElement, returns null instead of a list.
                return null;
            }
        }
    }
}
