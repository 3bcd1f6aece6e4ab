/*
 * Reads and edits XML files on disk, mostly Windows unattend answer files in the
 * "urn:schemas-microsoft-com:unattend" namespace, bound to the prefix "ns". Each public method
 * loads the file into its own XmlDocument, runs XPath queries, and saves back to the same path
 * only when it changes something, so no state is shared between calls. Callers can merge a
 * settings pass from one answer file into another, strip or rewrite passes after copying, and read
 * or replace the product key, wallpaper and myoem.exe command lines. Exceptions are caught in
 * every method and turn into an empty string, false or no change, with most of them logged to the
 * console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Xml;

namespace RentaTo
{
    /// <summary>
    /// Static helpers only. Each call reloads its file, so a read that follows a write sees the
    /// saved result.
    /// </summary>
    public class XmlNet
    {
        /// <summary>
        /// 读取xml文件INNERXML内容
        /// </summary>
        /// <param name="xmlFile">xml文件路径</param>
        /// <param name="xmlNode">节点全路径,支持筛选内容，支持XML命名空间</param>
        /// <param name="IsNamespace">是否有命名空间，默认：不带命名空间</param>
        /// <param name="attributeName">选择属性值，默认“”</param>
        /// <returns>XML INNERXML内容</returns>
        public static string ReadXmlNode(string xmlFile, string xmlNode, bool IsNamespace = false, string attributeName = null)
        {
            // The empty string is returned for a missing node, a missing file or any other
            // failure, so callers can't tell these cases apart.
            string xmlInnerText = string.Empty;
            if (string.IsNullOrWhiteSpace(attributeName))
                attributeName = "";
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(xmlFile);
                XmlNamespaceManager nsm = new XmlNamespaceManager(xmlDoc.NameTable);
                XmlNode nd = xmlDoc.SelectSingleNode(xmlNode);
                // When IsNamespace is set, the lookup is run again with the namespace manager and
                // its result replaces the first one.
                if (IsNamespace)
                    nd = xmlDoc.SelectSingleNode(xmlNode, nsm);
                if (nd != null)
                {
                    // The attribute value is returned only when a name was given and the node has
                    // at least one attribute. If the named attribute is absent, .Value throws and
                    // the catch returns the empty string.
                    if (nd.Attributes.Count > 0 && attributeName.Length > 0)
                    {
                        xmlInnerText = nd.Attributes[attributeName].Value;
                        return xmlInnerText;
                    }
                    // InnerText joins the text of all descendants, so markup inside the node is
                    // dropped.
                    xmlInnerText = nd.InnerText;
                    return xmlInnerText;
                }
                else
                    return xmlInnerText;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR<XmlControl.ReadNode>:{ex.Message}");
                return xmlInnerText;
            }
        }

        /// <summary>
        /// xml文件INNERXML赋值
        /// </summary>
        /// <param name="xmlFile">xml文件路径</param>
        /// <param name="xmlNode">节点全路径,支持筛选内容，支持XML命名空间</param>
        /// <param name="value">赋值value</param>
        /// <param name="IsNamespace">是否有命名空间，默认：不带</param>
        /// <returns>true或者false</returns>
        public static bool WriteXmlNode(string xmlFile, string xmlNode, string value, bool IsNamespace = false)
        {
            bool result = false;
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(xmlFile);
                XmlNamespaceManager nsm = new XmlNamespaceManager(xmlDoc.NameTable);
                // Only the first node the XPath matches is changed.
                XmlNode xn = xmlDoc.SelectSingleNode(xmlNode);
                if (IsNamespace)
                    xn = xmlDoc.SelectSingleNode(xmlNode, nsm);
                if (xn != null)
                {
                    xn.InnerText = value;
                    // The file is saved only after a match, so a path that matches nothing leaves
                    // the file untouched and returns false.
                    xmlDoc.Save(xmlFile);
                    result = true;
                    return result;
                }
                else
                    return result;
            }
            catch { return result; }
        }


        /// <summary>
        /// 清理&lt;settings pass="specialize"&gt;&lt;/settings&gt;
        /// </summary>
        /// <param name="xmlDocPath">输出文件的名称</param>
        /// <param name="attributeValue">settings的属性值:specialize, audit/oobe...</param>
        public static void RemoveSettingsNode(string xmlDocPath, string attributeValue)
        {
            if (string.IsNullOrWhiteSpace(attributeValue))
                attributeValue = "";
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(xmlDocPath);
                XmlNamespaceManager nsm = new XmlNamespaceManager(xmlDoc.NameTable);
                nsm.AddNamespace("ns", "urn:schemas-microsoft-com:unattend");
                // Only the direct settings children of the root unattend element are matched.
                XmlNodeList unattendSettingsNodeList = xmlDoc.SelectNodes("/" + "ns:unattend/ns:settings", nsm);
                foreach (XmlNode nd in unattendSettingsNodeList)
                {
                    // Each settings element needs a pass attribute. Without one, the indexer
                    // yields null and this throws, and the catch skips the Save, so the file stays
                    // as it was.
                    if (nd.Attributes["pass"].Value == attributeValue)
                    {
                        nd.ParentNode.RemoveChild(nd);
                    }
                }
                // The file is saved even when no pass matched, which rewrites it unchanged.
                xmlDoc.Save(xmlDocPath);
            }
            catch (Exception ex) { Console.WriteLine($"ERROR<XmlControl.RemoveSettingsNode>:{ex.Message}"); };
        }

        /// <summary>
        /// 更新输出文件&lt;settings pass="specialize"&gt;&lt;/settings&gt;指定某特定Node属性的XML内容
        /// </summary>
        /// <param name="recXmlDocPath">TARGET Unattend.xml 文件的名称</param>
        /// <param name="winXmlDocPath">SOURCE Unattend.xml 文件的名称</param>        
        /// <param name="attributeValue">settings的属性值:specialize, audit/oobe...</param>
        public static void UpdateSettingsNode(string recXmlDocPath, string winXmlDocPath, string attributeValue = null)
        {
            try
            {
                // A null or blank pass becomes "", which matches only settings whose pass
                // attribute is empty.
                if (string.IsNullOrWhiteSpace(attributeValue))
                    attributeValue = "";
                XmlDocument mainXmlDoc = new XmlDocument();
                XmlDocument otherXmlDoc = new XmlDocument();

                mainXmlDoc.Load(recXmlDocPath);
                XmlNamespaceManager man = new XmlNamespaceManager(mainXmlDoc.NameTable);
                man.AddNamespace("ns", "urn:schemas-microsoft-com:unattend");
                // The root is kept so that imported settings can be placed directly under it.
                XmlNode mainNd = mainXmlDoc.SelectSingleNode("/" + "ns:unattend", man);
                XmlNodeList mainNdList = mainXmlDoc.SelectNodes("/" + "ns:unattend/ns:settings", man);

                otherXmlDoc.Load(winXmlDocPath);
                XmlNamespaceManager otherMan = new XmlNamespaceManager(otherXmlDoc.NameTable);
                otherMan.AddNamespace("ns", "urn:schemas-microsoft-com:unattend");
                XmlNodeList otherNdList = otherXmlDoc.SelectNodes("/" + "ns:unattend/ns:settings", otherMan);
                foreach (XmlNode otherNd in otherNdList)
                {
                    // Every source settings element with the chosen pass is copied. Other passes
                    // in the target file stay as they are.
                    if (otherNd.Attributes["pass"].Value == attributeValue)
                    {
                        bool newNode = true;
                        foreach (XmlNode mainNd2 in mainNdList)
                        {
                            if (mainNd2.Attributes["pass"].Value == attributeValue)
                            {
                                // ImportNode with deep=true makes a copy owned by the target
                                // document, because a node from the source document can't be
                                // inserted as it is. The copy takes the place of the first target
                                // settings element with the same pass.
                                mainNd.ReplaceChild(mainXmlDoc.ImportNode(otherNd, true), mainNd2);
                                newNode = false;
                                break;
                            }
                        }
                        // If the target has no settings element for this pass, the copy is
                        // appended as the last child of the root.
                        if (newNode)
                        {
                            mainNd.AppendChild(mainXmlDoc.ImportNode(otherNd, true));
                        }
                    }
                }
                // The target is overwritten only when both files loaded and every step succeeded.
                // Any failure leaves it unchanged.
                mainXmlDoc.Save(recXmlDocPath);
            }
            catch (Exception ex) { Console.WriteLine($"ERROR<XmlControl.UpdateSettingsNodeByAudit>:{ex.Message}"); };
        }

        /// <summary>
        /// 更新复制的Unattend文件,处理标记Audit模式的内容
        /// </summary>
        /// <param name="recXmlDocPath">TARGET Unattend.xml 文件的名称</param>
        public static bool UpdateXmlAfterCopy(string recXmlDocPath, string defaultKey = null)
        {
            try
            {
                XmlDocument mainXmlDoc = new XmlDocument();
                mainXmlDoc.Load(recXmlDocPath);
                XmlNamespaceManager man = new XmlNamespaceManager(mainXmlDoc.NameTable);
                man.AddNamespace("ns", "urn:schemas-microsoft-com:unattend");
                XmlNodeList mainNdList = mainXmlDoc.SelectNodes("/" + "ns:unattend/ns:settings", man);
                // The list is copied first because passes are removed from the document inside the
                // loop.
                foreach (XmlNode mainNd in mainNdList.Cast<XmlNode>().ToList())
                {
                    string attributeValue = mainNd.Attributes["pass"].Value;
                    switch (attributeValue)
                    {
                        case "specialize":
                            {
                                // The XPath is absolute, so it finds the first ProductKey anywhere
                                // in the document, not only the one in this specialize pass.
                                XmlNode productKeyNd = mainXmlDoc.SelectSingleNode("/ns:unattend/ns:settings/ns:component/ns:ProductKey", man);
                                if (!string.IsNullOrEmpty(defaultKey) && productKeyNd != null)
                                    productKeyNd.InnerText = defaultKey;
                            }
                            break;
                        case "auditUser":
                            {
                                // auditUser passes are deleted outright. The continue skips the
                                // attribute cleanup below, since the node is no longer in the
                                // document.
                                mainNd.ParentNode.RemoveChild(mainNd);
                                continue;
                            }
                        case "oobeSystem":
                            {
                                string xmlCommentText = string.Empty;
                                // Looks for a child comment that mentions
                                // Microsoft-Windows-Shell-Setup and does not contain the audit
                                // Mode element. It adds the angle brackets that the comment's
                                // delimiters take away. Example: the text component
                                // name="Microsoft-Windows-Shell-Setup">…</component becomes
                                // <component name="Microsoft-Windows-Shell-Setup">…</component>.
                                foreach (XmlNode childNd in mainNd.ChildNodes)
                                {
                                    if (childNd is XmlComment)
                                    {
                                        xmlCommentText = childNd.InnerText;
                                        if (!string.IsNullOrEmpty(xmlCommentText) && (!xmlCommentText.Contains("<Mode>Audit</Mode>") && xmlCommentText.Contains("Microsoft-Windows-Shell-Setup")))
                                        {
                                            if (!xmlCommentText.StartsWith("<"))
                                                xmlCommentText = "<" + xmlCommentText;
                                            if (xmlCommentText.EndsWith(">"))
                                                break;
                                            xmlCommentText = xmlCommentText + ">";
                                            break;
                                        }
                                        // Clears the text of a comment that doesn't qualify, so
                                        // that only a qualifying comment can survive the loop.
                                        xmlCommentText = string.Empty;
                                    }
                                }
                                if (string.IsNullOrEmpty(xmlCommentText))
                                {
                                    // An oobeSystem pass with no qualifying comment is removed
                                    // entirely.
                                    mainNd.ParentNode.RemoveChild(mainNd);
                                    continue;
                                }
                                // The rebuilt comment text becomes the pass's whole content and
                                // replaces all of its current children. If the text isn't
                                // well-formed XML, this throws and the catch skips the save.
                                mainNd.InnerXml = xmlCommentText;
                            }
                            break;
                    }
                    // Each remaining pass loses its wasPassProcessed attribute, so the copied file
                    // no longer marks any pass as already run.
                    bool passProcessedAttributeExist = false;
                    foreach (XmlAttribute attribute in mainNd.Attributes)
                    {
                        if (attribute.Name == "wasPassProcessed")
                        {
                            passProcessedAttributeExist = true;
                        }
                    }

                    if (passProcessedAttributeExist)
                    {
                        ((XmlElement)mainNd).RemoveAttribute("wasPassProcessed");
                    }
                }
                // True is returned only after a successful save. Any exception skips the save and
                // falls through to false.
                mainXmlDoc.Save(recXmlDocPath);
                return true;
            }
            catch (Exception ex) { Console.WriteLine($"ERROR<XmlControl.UpdateSettingsNodeByAudit>:{ex.Message}"); };
            return false;
        }


        /// <summary>
        /// 读取&gt;ProductKey&lt;指定节点属性的XML内容
        /// </summary>
        /// <param name="xmlDocPath">TARGET Unattend.xml 文件的名称</param>
        /// <param name="newDefaultKey">key值</param>        
        public static string UpdateXmlDefaultKey(string xmlDocPath, string newDefaultKey = null)
        {
            string xmlInnerText = string.Empty;
            XmlDocument mainXmlDoc = new XmlDocument();

            try
            {
                mainXmlDoc.Load(xmlDocPath);
                XmlNamespaceManager man = new XmlNamespaceManager(mainXmlDoc.NameTable);
                man.AddNamespace("ns", "urn:schemas-microsoft-com:unattend");
                XmlNode nd = mainXmlDoc.SelectSingleNode("/ns:unattend/ns:settings/ns:component/ns:ProductKey", man);
                // Without a new key the method only reads, returning the current ProductKey text,
                // or "" when there is none.
                if (string.IsNullOrEmpty(newDefaultKey))
                {
                    if (nd != null)
                    {
                        xmlInnerText = nd.InnerText;
                        return xmlInnerText;
                    }
                    else
                        return xmlInnerText;
                }
                // In write mode the first ProductKey is overwritten and the file is saved. The
                // return value stays "" and not the old key.
                nd.InnerText = newDefaultKey;
                mainXmlDoc.Save(xmlDocPath);//修改后保存
                return xmlInnerText;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR<XmlControl.UpdateRunMyoem>:{ex.Message}");
                return xmlInnerText;
            }
        }

        /// <summary>
        /// 读取&gt;Themes&gt;DesktopBackground&lt;指定节点属性的XML内容
        /// </summary>
        /// <param name="xmlDocPath">TARGET Unattend.xml 文件的名称</param>
        public static string GetDefaultWallpaper(string xmlDocPath)
        {
            string xmlInnerText = string.Empty;
            XmlDocument mainXmlDoc = new XmlDocument();
            try
            {
                mainXmlDoc.Load(xmlDocPath);
                XmlNamespaceManager man = new XmlNamespaceManager(mainXmlDoc.NameTable);
                man.AddNamespace("ns", "urn:schemas-microsoft-com:unattend");
                // The XPath is absolute, so the first DesktopBackground in any pass is used. If
                // none exists, InnerText is read on null and the catch returns "".
                xmlInnerText = mainXmlDoc.DocumentElement.SelectSingleNode("/ns:unattend/ns:settings/ns:component/ns:Themes/ns:DesktopBackground", man).InnerText;
                return xmlInnerText;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR<XmlControl.DefaultWallpaper>:{ex.Message}");
                return xmlInnerText;
            }
        }

        /// <summary>
        /// 读取&gt;RunAsynchronous&gt;RunAsynchronousCommand&lt;指定节点属性的XML内容
        /// </summary>
        /// <param name="xmlDocPath">TARGET Unattend.xml 文件的名称</param>
        /// <param name="myMode">myoem.exe即模式:audit/oobe/cleanup</param>
        public static string GetRunMyoemPathNode(string xmlDocPath, string myMode)
        {
            string unattendPath = string.Empty;
            string xmlnsPrefix = string.Empty;
            // The mode is matched by its lowercase prefix and then replaced by an XPath: "audit…"
            // selects the RunAsynchronousCommand Path nodes and "oobe…" selects the
            // FirstLogonCommands CommandLine nodes. Any other value is used as the XPath as it
            // stands.
            if (myMode.ToLower().StartsWith("audit"))
            {
                myMode = @"/ns:unattend/ns:settings/ns:component/ns:RunAsynchronous/ns:RunAsynchronousCommand/ns:Path";
            }
            // This test sees the audit XPath when the first branch ran. That XPath starts with
            // "/ns", so the two branches never both apply.
            if (myMode.ToLower().StartsWith("oobe"))
            {
                myMode = @"/ns:unattend/ns:settings/ns:component/ns:FirstLogonCommands/ns:SynchronousCommand/ns:CommandLine";
            }
            xmlnsPrefix = "ns";
            XmlDocument mainXmlDoc = new XmlDocument();
            try
            {
                mainXmlDoc.Load(xmlDocPath);
                XmlNamespaceManager man = new XmlNamespaceManager(mainXmlDoc.NameTable);
                man.AddNamespace(xmlnsPrefix, "urn:schemas-microsoft-com:unattend");
                XmlNodeList mainNdList = mainXmlDoc.DocumentElement.SelectNodes(myMode, man);
                foreach (XmlNode nd in mainNdList)
                {
                    // Returns the first node whose text contains "myoem.exe /" in any letter case,
                    // or "" when none does.
                    if (nd.InnerText.ToLower().Contains("myoem.exe /"))
                    {
                        unattendPath = nd.InnerText;
                        break;
                    }
                }
                return unattendPath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR<XmlControl.GetRunMyoemPathNode>:{ex.Message}");
                return unattendPath;
            }
        }

        /// <summary>
        /// 更新&gt;FirstLogonCommands&gt;SynchronousCommand&lt;指定节点属性的XML内容
        /// </summary>
        /// <param name="xmlDocPath">TARGET Unattend.xml 文件的名称</param>
        /// <param name="arg">替换下内容</param>
        /// <param name="excludeArgs">集合的数量清除特定匹配的内容</param>       
        public static void UpdateRunMyoem(string xmlDocPath, string arg, List<string> excludeArgs)
        {
            XmlDocument mainXmlDoc = new XmlDocument();
            try
            {
                // The containment test compares the lowercased arg with each exclude as given, so
                // an exclude with capital letters never matches. The removal itself ignores case
                // and removes every occurrence.
                for (int i = 0; i < excludeArgs.Count; i++)
                {
                    if (arg.ToLower().Contains(excludeArgs[i]))
                    {
                        arg = Regex.Replace(arg, Regex.Escape(excludeArgs[i]), "", RegexOptions.IgnoreCase);
                    }
                }
                // The test ignores case, but the swap only rewrites a lowercase "/aon". Example:
                // "myoem.exe /aon /x" with the exclude list ["/x"] becomes "myoem.exe /aon " and
                // then "myoem.exe /aof ".
                if (arg.ToLower().Contains("aon"))
                {
                    arg = arg.Replace("/aon", "/aof"); //关闭上传主机信息
                }

                // The arguments are cleaned before the file is loaded, so a null list, a null arg
                // or a bad file all end in the same logged error with nothing saved.
                mainXmlDoc.Load(xmlDocPath);
                XmlNamespaceManager man = new XmlNamespaceManager(mainXmlDoc.NameTable);
                man.AddNamespace("ns", "urn:schemas-microsoft-com:unattend");
                XmlNodeList mainNdList = mainXmlDoc.DocumentElement.SelectNodes(@"/ns:unattend/ns:settings/ns:component/ns:FirstLogonCommands/ns:SynchronousCommand/ns:CommandLine", man);
                foreach (XmlNode mainNd in mainNdList)
                {
                    // Only the first CommandLine that runs myoem.exe is replaced, and it takes the
                    // whole cleaned arg.
                    if (mainNd.InnerText.ToLower().Contains("myoem.exe /"))
                    {
                        mainNd.InnerText = arg;
                        break;
                    }
                }
                // The file is saved even when no command matched, which rewrites it unchanged.
                mainXmlDoc.Save(xmlDocPath);//修改后保存
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR<XmlControl.UpdateRunMyoem>:{ex.Message}");
            }
        }
    }
}
