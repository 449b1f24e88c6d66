/*
 * Scans the configured street sign folder and builds the sign catalogue as a sorted list of named
 * subcategories, each holding sign items. The expected layout is: root folder, then category
 * folders named after a SignCategoryName, then subcategory folders that hold the drawing files.
 * Subcategory folders with the same name under different categories are merged into one entry. The
 * include and exclude filters decide which category folders are read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;


namespace CadDash
{
    public class SignItems
    {
        public class SubCategory
        {
            public string Name { get; set; }
            public ObservableCollection<SignItem> Items { get; set; }

            public SubCategory(string name)
            {
                Name = name;
                Items = new ObservableCollection<SignItem>();
            }
        }

        /// <summary>
        /// One selectable sign. Name is the file name without its drawing extension, and ImagePath
        /// is null when no preview image exists.
        /// </summary>
        public class SignItem
        {
            public string Name { get; set; }
            public string FilePath { get; set; }
            public string ImagePath { get; set; }
            public Constants.SignCategoryName Category { get; set; }

            public SignItem(string name, string filePath, string imagePath,Constants.SignCategoryName category)
            {
                Name = name;
                FilePath = filePath;
                ImagePath = imagePath;
                Category = category;
            }
        }
            
        public static List<SubCategory> GetSignCategories(
            List<Constants.SignCategoryName> categoriesFilter = null,
            List<Constants.SignCategoryName> excludingCategoriesFilter = null)
        {
            var categories = new List<SubCategory>();
            string rootFolder = Properties.Settings.Default.StreetSignFilePath;

            // A missing or unset root folder returns an empty list and writes a message instead of
            // throwing.
            if (!Directory.Exists(rootFolder))
            {
                Active.WriteMessage("\nRoot folder does not exist");
                return categories;
            }
            var subFolders = Directory.GetDirectories(rootFolder);
            foreach (string categoryName in subFolders)
            {
                // Folders whose name does not parse as a category are skipped. When both filters
                // are given, a category must be in the include list and absent from the exclude
                // list.
                if(Enum.TryParse(Path.GetFileName(categoryName), out Constants.SignCategoryName currentCategory) == false)
                {
                    continue;
                }
                if (categoriesFilter != null && categoriesFilter.Contains(currentCategory) == false)
                {
                    continue;
                }

                if (excludingCategoriesFilter != null && excludingCategoriesFilter.Contains(currentCategory) == true) { continue; }  

                var subFolderPaths = Directory.GetDirectories(categoryName);
                foreach (string subCategoryName in subFolderPaths)
                {
                    var subCategory = new SubCategory(Path.GetFileName(subCategoryName));
                    // Only top-level files are read, and the extension test ignores case, so
                    // "x.DWG" is accepted.
                    string[] extensions = { ".dwg", ".locked" };
                    var files = Directory.EnumerateFiles(subCategoryName, "*.*", SearchOption.TopDirectoryOnly)
                         .Where(file => extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase));
                    foreach (string file in files)
                    {
                        string rawFileName = Path.GetFileName(file);
                        string fileNameWithoutExt = rawFileName;

                        // For example, "Stop.dwg.locked" and "Stop.dwg" both give the name "Stop",
                        // while "Stop.locked" keeps its full name.
                        if (rawFileName.EndsWith(".dwg.locked", StringComparison.OrdinalIgnoreCase))
                        {
                            fileNameWithoutExt = rawFileName.Substring(0, rawFileName.Length - ".dwg.locked".Length);
                        }
                        else if (rawFileName.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
                        {
                            fileNameWithoutExt = rawFileName.Substring(0, rawFileName.Length - ".dwg".Length);
                        }

                        // Check if a SignItem with the same name (without extension) already exists
                        var existingSignItem = subCategory.Items.Any(item => string.Equals(item.Name, fileNameWithoutExt, StringComparison.OrdinalIgnoreCase));

                        // Names are compared without regard to case, and only within this
                        // subcategory. Of "Stop.dwg" and "Stop.dwg.locked", whichever is
                        // enumerated first is kept and the other is dropped.
                        if (!existingSignItem)
                        {
                            string actualFilePath = file;
                            // For a locked file, ".locked" is cut from the stored path, so
                            // "C:\Signs\Stop.dwg.locked" becomes "C:\Signs\Stop.dwg".
                            if (file.EndsWith(".dwg.locked", StringComparison.OrdinalIgnoreCase))
                            {
                                actualFilePath = file.Substring(0, file.Length - ".locked".Length);
                            }
                            // Previews are looked up by name in one shared images folder under the
                            // root, so signs with the same name in different folders share one
                            // image.
                            string tentativeImagePath = Path.Combine(rootFolder,Constants.ImagesFolder,fileNameWithoutExt + ".png");
                            string imagePath = null;
                            if(File.Exists(tentativeImagePath)== true)
                            {
                                imagePath = tentativeImagePath;
                            }
                            subCategory.Items.Add(new SignItem(fileNameWithoutExt, actualFilePath, imagePath,currentCategory));
                        }
                    }
                    // Empty subcategories are dropped. If a subcategory with the same name was
                    // already collected, these items are appended to it without any duplicate-name
                    // check.
                    if (subCategory.Items.Count > 0)
                        {
                        var existingSubCategory = categories.FirstOrDefault(c => c.Name == subCategory.Name);
                        if (existingSubCategory != null)
                        {
                            foreach (var item in subCategory.Items)
                            {
                                existingSubCategory.Items.Add(item);
                            }
                        }
                        else
                        {
                            categories.Add(subCategory);
                        }
                    }
                }
            }
            // Subcategories are sorted by a culture-sensitive comparison of their names. Items
            // keep their enumeration order.
            categories.Sort((x, y) => string.Compare(x.Name, y.Name));
            return categories;
        }
    }
}
