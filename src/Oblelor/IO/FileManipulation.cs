using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Oblelor.IO
{
    /// <summary>
    /// Used for modifying files (web page, application, ect). Uncommon methods.
    /// </summary>
    public static class FileManipulation
    {
        /// <summary>
        /// Edits the text in place and returns true only if it changed, which decides whether the
        /// file is rewritten.
        /// </summary>
        public delegate bool Operation(ref string pageContent);

        public static Operation ReplaceRegEx(string searchPattern, string replacedText)
        {
            return (ref string s) =>
            {
                if (string.IsNullOrEmpty(searchPattern))
                {
                    return false;
                }

                // Matching ignores case, unlike Replace and the insert helpers.
                Regex reg = new Regex(searchPattern, RegexOptions.IgnoreCase);
                if (reg.Matches(s).Count > 0)
                {
                    string original = reg.Replace(s, replacedText);
                    if (original != s)
                    {
                        s = original;
                        return true;
                    }
                }
                return false;
            };
        }

        /// <summary>
        /// Remove text a searchText
        /// </summary>
        public static Operation Remove(string searchText)
        {
            return Replace(searchText, string.Empty);
        }

        /// <summary>
        /// Replaces all the occurrences of searchText
        /// </summary>
        public static Operation Replace(string searchText, string replacedText, Func<string, bool> condition = null)
        {
            return (ref string s) =>
            {
                // Do not process if condition
                if (condition != null && condition(s) == false)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(searchText))
                {
                    return false;
                }

                // Ordinal-culture IndexOf and Replace are case-sensitive; every occurrence is
                // replaced.
                if (s.IndexOf(searchText) != -1)
                {
                    s = s.Replace(searchText, replacedText);
                    return true;
                }
                return false;
            };
        }

        /// <summary>
        /// Insert before the searchText
        /// </summary>
        public static Operation InsertBefore(string searchText, string textToInsert, Func<string, bool> condition = null)
        {
            return (ref string s) =>
            {
                // Do not process if condition
                if (condition != null && condition(s) == false)
                {
                    return false;
                }

                int indexOf = s.IndexOf(searchText);
                if (indexOf != -1)
                {
                    // Only the first occurrence gets the inserted text.
                    s = s.Insert(indexOf, textToInsert);
                    return true;
                }
                return false;
            };
        }

        /// <summary>
        /// Insert after the searchText
        /// </summary>
        public static Operation InsertAfter(string searchText, string textToInsert, Func<string, bool> condition = null)
        {
            return (ref string s) =>
            {
                // Do not process if condition
                if (condition != null && condition(s) == false)
                {
                    return false;
                }

                int indexOf = s.IndexOf(searchText);
                if (indexOf != -1)
                {
                    s = s.Insert(indexOf + searchText.Length, textToInsert);
                    return true;
                }
                return false;
            };
        }

        /// <summary>
        /// Opens each file and apply the operation. If the operation returns true, the file is overwritten with the modified content.
        /// Returns if at least one file was modified
        /// </summary>
        public static bool OperationInFiles(Operation operation, IEnumerable<string> files)
        {
            bool result = false;
            foreach (var file in files)
            {
                if (File.Exists(file))
                {
                    string pageContent = File.ReadAllText(file, Encoding.UTF8);
                    if (operation(ref pageContent))
                    {
                        File.WriteAllText(file, pageContent, Encoding.UTF8);
                        result = true;
                    }
                }
            }
            return result;
        }

        public static Operation Append(string textToAdd, Func<string, bool> condition)
        {
            return (ref string s) =>
            {
                // The condition is required here; a null one throws.
                if (condition(s) == false) return false;
                s = s + textToAdd;
                return true;
            };
        }
    }
}
