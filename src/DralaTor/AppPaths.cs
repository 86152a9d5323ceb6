/*
 * Builds fixed folder and file paths under the per-user local application data folder and the
 * desktop, and creates those folders on request. EnsureReady prepares the local data folders, and
 * EnsureDesktopOutputReady separately prepares the two desktop output folders. For the catalog
 * list file, only its containing folder is created.
 */
using System;
using System.IO;

namespace DralaTor
{
    internal static class AppPaths
    {
        /// <summary>
        /// Static readonly fields initialize in declaration order, so this root must stay above
        /// every field combined from it; placed lower, those fields would read null and
        /// Path.Combine would throw.
        /// </summary>
        public static readonly string DataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelreRixGeminiPromptBuilder");

        public static readonly string ChromeProfileDir = Path.Combine(
            DataRoot,
            "chrome-profile-v2");

        public static readonly string HistoryDir = Path.Combine(
            DataRoot,
            "history");

        public static readonly string ProductCatalogCacheDir = Path.Combine(
            DataRoot,
            "product-catalog-cache");

        public static readonly string ProductCatalogCachePath = Path.Combine(
            ProductCatalogCacheDir,
            "catalog-list.json");

        public static readonly string ProductCatalogDetailCacheDir = Path.Combine(
            ProductCatalogCacheDir,
            "details");

        public static readonly string ImageReferenceCacheDir = Path.Combine(
            DataRoot,
            "image-reference-cache");

        public static readonly string DesktopOutputDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "SEO-Article-Outputs");

        public static readonly string GeneratedImagesDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "SEO-Generated-Images");

        public static void EnsureReady()
        {
            // CreateDirectory does nothing when a folder already exists and also creates any
            // missing parents, so repeated calls are harmless.
            Directory.CreateDirectory(DataRoot);
            Directory.CreateDirectory(ChromeProfileDir);
            Directory.CreateDirectory(HistoryDir);
            Directory.CreateDirectory(ProductCatalogCacheDir);
            Directory.CreateDirectory(ProductCatalogDetailCacheDir);
            Directory.CreateDirectory(ImageReferenceCacheDir);
        }

        public static void EnsureDesktopOutputReady()
        {
            Directory.CreateDirectory(DesktopOutputDir);
            Directory.CreateDirectory(GeneratedImagesDir);
        }
    }
}
