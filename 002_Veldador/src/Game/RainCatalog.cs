/*
 * Parses a versioned rain-zone publication from a JSON response into zones sorted for lookup, and
 * finds the zone that applies at a world position in a scene. Read checks the envelope and the
 * document, rejects more than 256 zones or duplicate ids, and sorts by descending priority, so At
 * returns the highest-priority enabled match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
namespace Veldador.Game;

/// <summary>A published catalog of rain zones.</summary>
public sealed class RainCatalog
{
    private readonly HashSet<string> scenes = [];

    public int Revision { get; private set; }
    public RainCatalogZone[] Zones { get; private set; }
    /// <summary>
    /// A catalog at revision 0 owns no scenes, even if its zones name them.
    /// </summary>
    public bool OwnsScene(string scene) => Revision > 0 && scenes.Contains(scene);

    public static RainCatalog Read(JObject response)
    {
        // A missing or negative revision is rejected.
        if ((int?)response["version"] != 1 || (int?)response["revision"] is < 0 || response["revision"] == null)
            throw new FormatException("Unsupported rain catalog.");
        JObject document = response["document"] as JObject;
        if ((string)document?["format"] != "veldador-rain-zones" || (int?)document?["version"] != 1
            || (string)document?["coordinates"] != "unity-world-xz"
            || document?["zones"] is not JArray rows || rows.Count > 256)
            throw new FormatException("Invalid rain publication.");
        var zones = new RainCatalogZone[rows.Count];
        var ids = new HashSet<string>();
        for (int i = 0; i < zones.Length; i++)
        {
            zones[i] = new RainCatalogZone((rows[i] as JObject) ?? throw new FormatException("Invalid rain row."));
            if (!ids.Add(zones[i].Id)) throw new FormatException("Duplicate rain ID.");
        }
        // Higher priority first, with ties broken by ordinal Key and then Id, so lookup order is
        // the same on every read.
        Array.Sort(zones, (a, b) => b.Priority.CompareTo(a.Priority) is var c && c != 0 ? c : string.CompareOrdinal(a.Key, b.Key) is var k && k != 0 ? k : string.CompareOrdinal(a.Id, b.Id));
        var catalog = new RainCatalog { Revision = (int)response["revision"], Zones = zones };
        foreach (RainCatalogZone zone in zones) catalog.scenes.Add(zone.Scene);
        return catalog;
    }

    /// <summary>
    /// Linear scan in sorted order; returns null when no zone matches.
    /// </summary>
    public RainCatalogZone At(string scene, Vector3 position)
    {
        foreach (RainCatalogZone zone in Zones)
            if (zone.Enabled && zone.Scene == scene && zone.Contains(position)) return zone;
        return null;
    }
}
