using System;
using System.Collections.Generic;
using Ascent.Entities;

namespace AshCombatCore;

/// <summary>
/// A diagnostic for finding out which anchors the game drives: toggling it registers an observing
/// behaviour at every anchor. Each decision at an anchor is logged once per pawn, with the pawn, its
/// effective training, its faction, its side, whether it belongs to a group and whether it is drafted.
/// The first thirty entries per session, then silent until it is toggled again.
/// Purely diagnostic: each behaviour only observes and declines.
/// </summary>
internal static class Probe
{
    private static bool _on;
    private static readonly HashSet<string> Seen = new();

    internal static void Toggle()
    {
        _on = !_on;
        foreach (Anchor anchor in Enum.GetValues(typeof(Anchor)))
        {
            string id = "core.probe." + anchor.ToString().ToLowerInvariant();
            if (_on)
            {
                Anchor a = anchor;
                CombatCoreMod.Registry.Register(new Behaviour
                {
                    Id = id,
                    Owner = CombatCoreMod.ModId,
                    Anchor = anchor,
                    Priority = int.MinValue,
                    Sides = Side.All,
                    Decide = payload => { Note(a, payload); return null; },
                });
            }
            else
            {
                CombatCoreMod.Registry.Unregister(id, CombatCoreMod.ModId);
            }
        }
        Seen.Clear();
        CombatCoreMod.Log("probe " + (_on ? "ON: the first pawns each anchor decides for will be logged" : "off"));
    }

    private static void Note(Anchor a, object payload)
    {
        if (payload is not Agent agent || Seen.Count >= 30) return;
        string key = a + ":" + agent.GetHashCode();
        if (!Seen.Add(key)) return;
        var t = CombatCoreMod.TrainingOf(agent);
        CombatCoreMod.Log($"probe {a}: {agent.ShortNameOrLabel} ({agent.Faction?.DecName ?? "no faction"}) side {Game.SideOf(agent)}, " +
            $"training {t.Tier} / {t.Discipline:0.00} ({t.Source}), group {(agent.Group != null ? "yes" : "no")}, " +
            $"drafted {(agent.Combat is { IsDrafted: true } ? "yes" : "no")}");
    }
}
