/*
 * Helpers for writing one PNG per pair of named view and layer state into a folder the user
 * chooses. SelectFolder asks for the folder, creates it and remembers it in plugin settings.
 * OutputPath builds each file name from the sanitized view and state names. ValidateOutputNames
 * checks beforehand that no two pairs produce the same path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.UI;

namespace Corgi
{
    internal static class NamedViewLayerStateExport
    {
        const string FolderSetting = "RenderNamedViewsLayerStates.Folder";
        internal static Result SelectFolder(out string folder)
        {
            folder = null;
            // Starts from the last folder used, or C:\temp the first time. The choice is saved
            // only after the folder has been created and resolved.
            var settings = CorgiPlugin.Instance.Settings;
            var dialog = new SelectFolderDialog();
            dialog.Title = "Choose folder for named view images";
            dialog.Directory = settings.GetString(FolderSetting, @"C:\temp");
            if (dialog.ShowDialog(RhinoEtoApp.MainWindow) != DialogResult.Ok)
                return Result.Cancel;
            if (string.IsNullOrWhiteSpace(dialog.Directory))
                return Result.Cancel;
            try
            {
                Directory.CreateDirectory(dialog.Directory);
                folder = Path.GetFullPath(dialog.Directory);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Cannot use image folder: {0}", ex.Message);
                return Result.Failure;
            }
            settings.SetString(FolderSetting, folder);
            return Result.Success;
        }

        internal static bool ValidateOutputNames(RhinoDoc doc, string[] stateNames,
            string folder)
        {
            // Paths are compared ignoring case, so names that differ only in letter case count as
            // a clash.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int stateIndex = 0; stateIndex < stateNames.Length; stateIndex++)
            {
                for (int viewIndex = 0; viewIndex < doc.NamedViews.Count; viewIndex++)
                {
                    string path = OutputPath(folder, doc.NamedViews[viewIndex].Name,
                        stateNames[stateIndex]);
                    if (!paths.Add(path))
                    {
                        RhinoApp.WriteLine("Two view/layer-state pairs map to the same PNG: {0}", path);
                        return false;
                    }
                }
            }
            return true;
        }

        internal static string OutputPath(string folder, string viewName,
            string stateName)
        {
            // File names take the form view-state.png. For example, view North/East with state
            // Day. gives North_East-Day.png.
            return Path.Combine(folder, SafeFilePart(viewName) + "-"
                + SafeFilePart(stateName) + ".png");
        }

        private static string SafeFilePart(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            char[] characters = (name ?? string.Empty).ToCharArray();
            for (int i = 0; i < characters.Length; i++)
            {
                if (Array.IndexOf(invalid, characters[i]) >= 0)
                    characters[i] = '_';
            }
            // Spaces at both ends and trailing dots are removed, and a name that ends up empty
            // becomes Unnamed.
            string result = new string(characters).Trim().TrimEnd('.');
            return string.IsNullOrEmpty(result) ? "Unnamed" : result;
        }
    }
}
