/*
 * Loads an asset bundle embedded in this assembly on first use and returns named sprites from it.
 * GetBundle copies the manifest resource into memory and calls AssetBundle.LoadFromMemory once;
 * after a failed attempt it keeps returning null without retrying, so GetSprite then returns null
 * as well.
 */
using BepInEx;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Tweaks
{
    internal static class AssetLoader
    {
        private const string ResourceName = "Tweaks.assets.rd_tweaks";

        private static AssetBundle _bundle;
        private static bool _loadAttempted;

        internal static Sprite GetSprite(string name)
        {
            AssetBundle bundle = GetBundle();
            if (bundle == null)
                return null;

            try
            {
                Sprite sprite = bundle.LoadAsset<Sprite>(name);
                // A missing sprite logs a warning on every call and returns null.
                if (sprite == null)
                    TweaksPlugin.Log.LogWarning($"Sprite '{name}' was not found in '{ResourceName}'.");
                return sprite;
            }
            catch (Exception ex)
            {
                TweaksPlugin.Log.LogWarning($"Failed to load sprite '{name}': {ex.Message}");
                return null;
            }
        }

        private static AssetBundle GetBundle()
        {
            // _loadAttempted is set before loading, so a failure at any step leaves the bundle
            // null for the rest of the session without another attempt.
            if (_bundle != null || _loadAttempted)
                return _bundle;

            _loadAttempted = true;

            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        TweaksPlugin.Log.LogWarning($"Embedded resource '{ResourceName}' was not found.");
                        return null;
                    }

                    using (var buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        // The stream is copied to a byte array because LoadFromMemory takes bytes,
                        // not a stream.
                        _bundle = AssetBundle.LoadFromMemory(buffer.ToArray());
                        if (_bundle == null)
                            TweaksPlugin.Log.LogWarning($"Asset bundle '{ResourceName}' could not be loaded.");
                    }
                }
            }
            catch (Exception ex)
            {
                TweaksPlugin.Log.LogWarning($"Failed to load asset bundle '{ResourceName}': {ex.Message}");
                _bundle = null;
            }

            return _bundle;
        }
    }
}
