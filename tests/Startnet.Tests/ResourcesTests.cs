/*
 * Reads every .cs file under src and collects two kinds of keys: the text keys passed to
 * LocRM.GetString, and the ini section/key pairs passed to ReadIniData. It checks that each text
 * key has a non-blank value in all six language resources. It also checks that each ini pair is
 * declared in the template stored as resource "Startnet".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using Xunit;

namespace Startnet.Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void EveryTextKeyAndIniKeyTheCodeReadsIsInEachLanguageAndInTheIniTemplate()
        {
            // Build output under obj and bin is skipped; the "/" separators match paths on a Unix
            // file system.
            string code = string.Concat(Directory.GetFiles(Path.Combine(Host.Root, "src"), "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.Contains("/obj/") && !f.Contains("/bin/")).Select(File.ReadAllText));

            // the keys InitImageStorageDevice passes to its log lambda, the rest as literals
            var keys = new HashSet<string> { "initStorage_getWDS", "initStorage_getUSBKey", "initStorage_noWDS", "initStorage_noUSBKey", "initStorage_noWDSImages", "initStorage_noUSBKeyImages" };
            // Only literal keys are caught: the capture is the quoted key, with white space
            // allowed inside the parentheses.
            keys.UnionWith(Regex.Matches(code, @"LocRM\.GetString\(\s*""([^""]+)""\s*\)").Cast<Match>().Select(m => m.Groups[1].Value));
            // A lower bound guards the regex: if it matched nothing, the checks below would pass
            // on an empty set.
            Assert.True(keys.Count > 100);
            var missing = new List<string>();
            foreach (string lang in new[] { "zh-CN", "en-US", "ru-RU", "de-DE", "ja-JP", "ko-KR" })
            {
                var rm = new ResourceManager("Startnet.languages." + lang, typeof(Main).Assembly);
                // IsNullOrWhiteSpace catches keys that are missing as well as blank ones, and each
                // miss is reported as "lang:key".
                missing.AddRange(keys.Where(k => string.IsNullOrWhiteSpace(rm.GetString(k))).Select(k => lang + ":" + k));
            }
            Assert.Empty(missing);

            // sections and keys of the template, the keys read in loops checked with their first number
            var template = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string section = "";
            // Bracketed lines set the current section; "key=value" lines that are not ";" comments
            // add "section/key", compared without regard to case.
            foreach (string line in new ResourceManager("Startnet.Properties.Resources", typeof(Main).Assembly).GetString("Startnet").Split('\r', '\n').Select(l => l.Trim()))
            {
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']');
                }
                else if (line.Contains("=") && !line.StartsWith(";"))
                {
                    template.Add(section + "/" + line.Substring(0, line.IndexOf('=')).Trim());
                }
            }
            var read = new HashSet<string>
            {
                "SourceImageCopyFiles/File1", "ReleaseImageCopyFiles/File1",
                "SourceImageRunScripts/ScriptFileBeforeApply", "SourceImageRunScripts/ScriptFileAfterApply",
                "ReleaseImageRunScripts/ScriptFileBeforeApply", "ReleaseImageRunScripts/ScriptFileAfterApply"
            };
            // An optional "+ i" after the key marks a key read in a loop, and it is checked with a
            // 1 appended, e.g. "File" + i gives "ReleaseImageCopyFiles/File1".
            read.UnionWith(Regex.Matches(code, @"ReadIniData\(\s*""(\w+)""\s*,\s*""(\w+)""\s*(\+\s*i\s*)?,").Cast<Match>()
                .Select(m => m.Groups[1].Value + "/" + m.Groups[2].Value + (m.Groups[3].Success ? "1" : "")));
            Assert.True(read.Count > 30);
            // Every ini key the code reads must be in the template; template keys the code does
            // not read are allowed.
            Assert.Empty(read.Except(template, StringComparer.OrdinalIgnoreCase));
        }
    }
}
