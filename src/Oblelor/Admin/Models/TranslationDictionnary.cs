/*
 * Stores translation entries as dictionary-base.json in the App_Data folder, serialized with
 * Newtonsoft JSON. Load deserializes the file or logs and returns an empty dictionary when it is
 * missing; Save increments Version and writes indented JSON. Each Entry holds bilingual text and
 * description with flags for where it is used and how it may be edited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Pos.Shared;

namespace Oblelor.Admin.Models;

public class TranslationDictionnary
{
    private const string Filename = "dictionary-base.json";

    /// <summary>
    /// Resolved once, when the type is first used; outside a web request HttpContext.Current is
    /// null and the folder is empty, so the file name resolves against the current directory.
    /// </summary>
    private static readonly string DefaultFolder = System.Web.HttpContext.Current?.Server.MapPath("/App_Data/") ?? "";

    public static string FilePath => DefaultFolder + Filename;

    public static TranslationDictionnary Load()
    {
        return Load(DefaultFolder);
    }

    public static TranslationDictionnary Load(string folder)
    {
        // The folder is concatenated directly, so it must end with a path separator.
        var path = folder + Filename;
        if (File.Exists(path)) return JsonConvert.DeserializeObject<TranslationDictionnary>(File.ReadAllText(path));

        ExceptionLog.Log("Failed to find the base dictionary file on {folder}", new Exception(), folder);
        // The fallback instance has null Entries and Version 0.
        return new TranslationDictionnary();
    }

    public void Save()
    {
        Save(DefaultFolder);
    }

    public void Save(string folder)
    {
        // Version is raised before writing so the saved file carries the new number; a failed
        // write still leaves the in-memory number raised.
        Version++;

        var settings = Util.JsonSettingsNoDefault;
        settings.Formatting = Formatting.Indented;
        File.WriteAllText(folder + Filename, JsonConvert.SerializeObject(this, settings));
    }


    public int Version;

    public class Entry
    {
        public bool ForOblelor { get; set; }
        public bool ForWebsite { get; set; }

        public bool CanBeEditByUser { get; set; }

        public bool IsMultiline { get; set; }

        public bool IsHtml { get; set; }

        public string Module { get; set; }

        public string Code { get; set; }

        public Bilingual Text { get; set; }

        public Bilingual Description { get; set; }
    }

    public List<Entry> Entries { get; set; }
}
