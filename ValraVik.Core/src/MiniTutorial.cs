using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ValraVik.Core;

/// <summary>
/// Saved tutorial progress. Step and Finished must be present in the save.
/// </summary>
public sealed class TutorialState
{
    [Newtonsoft.Json.JsonProperty(Required = Required.Always)] public int Step;
    [Newtonsoft.Json.JsonProperty(Required = Required.Always)] public bool Finished;
    public int WateredBeds;
    public bool DesktopVisited;
    public bool ArrivalRequested;
}

public sealed class TutorialGuide
{
    public FarmTutorial.Step CurrentStep;
    public bool IsInfo;
    public string TitleKey;
    public string HintKey;
    public bool[] ChecklistDone;
    public int ChecklistIndex;
    public TutorialArrowTarget ArrowTarget;
    public List<int> Cells;
}
public sealed class MiniTutorialTip
{
    public string Key { get; }
    public int IconId { get; }
    internal MiniTutorialTip(string key, int iconId) { Key = key; IconId = iconId; }
}
/// <summary>
/// Text keys are built from Id, and tips are numbered from 1. Example: id "pond" with two icons
/// gives tutorial.mini.pond.tip1 and tip2.
/// </summary>
public sealed class MiniTutorial
{
    public string Id { get; }
    public string TitleKey => "tutorial.mini." + Id + ".title";
    public IReadOnlyList<MiniTutorialTip> Tips { get; }

    internal MiniTutorial(string id, params int[] icons)
    {
        Id = id;
        // ToArray runs the Select once, so the tip objects are created once and shared.
        Tips = Array.AsReadOnly(icons.Select((icon, i) =>
            new MiniTutorialTip("tutorial.mini." + id + ".tip" + (i + 1), icon)).ToArray());
    }
}
