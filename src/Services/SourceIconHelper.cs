/*
 * Picks and loads the image shown for a speaker audio input. GetSourceIcon first looks for a
 * per-source custom icon name in the config, keyed by source id. If there is none, or it fails to
 * load, the method normalizes the type string and looks it up in the type map, choosing the dark
 * or light name by theme. LoadIconByName turns a display name or file name into an
 * embedded-resource name and tries a fixed list of resource paths. GetSourceIconScaled draws that
 * result onto a new bitmap of the requested size and disposes the unscaled image, so the caller
 * owns whatever it gets back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using ixteVia.Models;

namespace ixteVia.Services
{
    public static class SourceIconHelper
    {
        /// <summary>
        /// Get the appropriate icon for a source type
        /// </summary>
        /// <param name="sourceType">UPnP source type string</param>
        /// <param name="isDarkTheme">Whether dark theme is enabled</param>
        /// <param name="sourceId">Source ID for checking custom icons (optional)</param>
        /// <returns>Image resource for the source type</returns>
        public static Image? GetSourceIcon(string? sourceType, bool isDarkTheme = false, string? sourceId = null)
        {
            // Check for custom icon first (if sourceId is provided)
            if (!string.IsNullOrEmpty(sourceId))
            {
                // GetValueOrDefault yields null when this id has no entry, so an unconfigured
                // source falls through to the type-based lookup below.
                var customIconConfig = ConfigManager.Config.SourceCustomIcons.GetValueOrDefault(sourceId);
                LoggingService.Debug("SOURCE_ICON", "Checking for custom icon", new Dictionary<string, object>
                {
                    { "SourceId", sourceId },
                    { "HasCustomIcon", !string.IsNullOrEmpty(customIconConfig) },
                    { "CustomIconName", customIconConfig ?? "(none)" }
                });

                // A configured name that fails to load does not end the method: it logs a warning
                // and continues with automatic selection, so a bad custom name still gets the
                // default icon for its type.
                if (!string.IsNullOrEmpty(customIconConfig))
                {
                    // Load custom icon by name
                    var customIcon = LoadIconByName(customIconConfig);
                    if (customIcon != null)
                    {
                        LoggingService.Info("SOURCE_ICON", "Using custom icon for source", new Dictionary<string, object>
                        {
                            { "SourceId", sourceId },
                            { "CustomIcon", customIconConfig }
                        });
                        return customIcon;
                    }
                    else
                    {
                        LoggingService.Warning("SOURCE_ICON", $"Failed to load custom icon '{customIconConfig}' for source '{sourceId}', falling back to default");
                    }
                }
            }
            
            // Fall back to automatic icon selection based on source type
            if (string.IsNullOrEmpty(sourceType))
            {
                // With no usable custom icon and no type there is nothing to match, so callers
                // must handle a null image.
                return null;
            }

            // Lowercases the type and strips underscores and spaces so spelling variants reach the
            // same key; for example "Line In" and "LINE_IN" both become "linein".
            var normalizedType = sourceType.ToLowerInvariant()
                                          .Replace("_", "")
                                          .Replace(" ", "");
            
            if (!IconResources.SourceTypeMap.TryGetValue(normalizedType, out var icons))
            {
                // With no exact key, the first map key that occurs anywhere inside the normalized
                // type is used. If several keys are substrings, the map's enumeration order
                // decides which one wins.
                var matchingKey = IconResources.SourceTypeMap.Keys
                    .FirstOrDefault(key => normalizedType.Contains(key));
                    
                if (matchingKey != null)
                {
                    icons = IconResources.SourceTypeMap[matchingKey];
                }
                else
                {
                    return null;
                }
            }

            // Each map entry carries both theme variants, and only the chosen name is loaded.
            var iconName = isDarkTheme ? icons.DarkIcon : icons.LightIcon;
            
            return LoadIconByName(iconName);
        }

        /// <summary>
        /// Load an icon by name from application resources
        /// </summary>
        /// <param name="iconName">Name or display name of the icon file (e.g., "AUX.png", "Airplay+RJ45.ico" or "AirPlay_RJ45_light")</param>
        /// <returns>Image loaded from resources, or null if not found</returns>
        private static Image? LoadIconByName(string iconName)
        {
            // A blank entry in the config or the map yields no image instead of a lookup for a
            // bare ".ico".
            if (string.IsNullOrEmpty(iconName))
            {
                return null;
            }

            var originalName = iconName;
            
            // Check if this is a display name with space-separated flags (e.g., "Airplay + RJ45")
            if (IconResources.DisplayNameMap.TryGetValue(iconName, out var mappedFileName))
            {
                // The display name is replaced by its mapped file name before the extension step.
                // originalName keeps the caller's text for the logs.
                iconName = mappedFileName;
                LoggingService.Debug("SOURCE_ICON", $"Mapped display name '{originalName}' to file name '{iconName}'");
            }
            
            // Append .ico if there is no .png or .ico extension
            if (!iconName.EndsWith(".png") && !iconName.EndsWith(".ico"))
            {
                // Only lowercase ".png" and ".ico" count as extensions here. Any other name gets
                // ".ico" appended, so "AUX" becomes "AUX.ico".
                iconName += ".ico"; // Default to .ico if no extension
            }
            
            // Manifest resource names are matched case-sensitively, so both the lowercased name
            // and the original-case name are tried below.
            var resourceName = iconName.ToLowerInvariant();
            
            try
            {
                // The icons are embedded resources of this same assembly.
                var assembly = Assembly.GetExecutingAssembly();
                
                // Try different possible resource path patterns
                var resourcePaths = new[]
                {
                    $"ixteVia.Resources.lib.{resourceName}",  // Original lowercase lookup
                    $"ixteVia.Resources.lib.{iconName}",      // Try with original case
                    $"ixteVia.Resources.{resourceName}",       // Without lib subdirectory
                    $"ixteVia.Resources.{iconName}",           // Without lib subdirectory, original case
                    $"ixteVia.lib.{resourceName}",             // Without Resources
                    $"ixteVia.{resourceName}"                  // Simple path
                };

                LoggingService.Debug("SOURCE_ICON", "Attempting to load icon", new Dictionary<string, object>
                {
                    { "OriginalName", originalName },
                    { "ProcessedName", iconName },
                    { "ResourceName", resourceName }
                });

                // Paths are tried in array order and the first one that yields a stream wins, so
                // the lowercase name under Resources.lib takes precedence over every other
                // pattern.
                foreach (var resourcePath in resourcePaths)
                {
                    var stream = assembly.GetManifestResourceStream(resourcePath);
                    if (stream != null)
                    {
                        LoggingService.Debug("SOURCE_ICON", $"Icon found at path: {resourcePath}");
                        // The stream is not disposed here, because GDI+ images created from a
                        // stream need that stream for the image's lifetime.
                        return Image.FromStream(stream);
                    }
                }
                
                // If none found, log the paths that were tried
                LoggingService.Warning("SOURCE_ICON", $"Icon not found: {originalName} (processed: {iconName}). Tried paths: {string.Join(", ", resourcePaths)}");
            }
            catch (Exception ex)
            {
                // Any failure, such as a resource that is not a valid image, is logged and ends in
                // null, so callers never see an exception from this lookup.
                LoggingService.LogException(ex, "SOURCE_ICON", $"Error loading icon: {iconName}");
            }
            
            return null;
        }

        /// <summary>
        /// Get scaled version of icon for specific sizes
        /// </summary>
        /// <param name="sourceType">UPnP source type string</param>
        /// <param name="width">Desired width</param>
        /// <param name="height">Desired height</param>
        /// <param name="isDarkTheme">Whether dark theme is enabled</param>
        /// <param name="sourceId">Source ID for checking custom icons (optional)</param>
        /// <returns>Scaled image resource</returns>
        public static Image? GetSourceIconScaled(string? sourceType, int width, int height, bool isDarkTheme = false, string? sourceId = null)
        {
            // The full custom-then-type selection runs first; scaling only ever applies to its
            // result.
            var originalIcon = GetSourceIcon(sourceType, isDarkTheme, sourceId);
            if (originalIcon == null)
            {
                return null;
            }

            try
            {
                // The target is exactly width by height with no aspect handling, so a 64x64 icon
                // drawn at 32x16 is squashed. A zero or negative size makes the Bitmap constructor
                // throw, which the catch below turns into null.
                var scaledImage = new Bitmap(width, height);
                using (var graphics = Graphics.FromImage(scaledImage))
                {
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(originalIcon, 0, 0, width, height);
                }
                
                // The unscaled image is released once drawn, so only the returned bitmap remains,
                // and the caller must dispose it.
                originalIcon.Dispose();
                return scaledImage;
            }
            catch
            {
                // On failure the unscaled image is still released and no image is returned.
                originalIcon?.Dispose();
                return null;
            }
        }
    }
}
