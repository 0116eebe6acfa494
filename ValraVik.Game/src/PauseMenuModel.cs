using System;
using ValraVik.Core;

namespace ValraVik.Game {
/// <summary>Simulation-time authority independent from pause-menu APIs.</summary>
public sealed class FarmPauseState {
    public bool IsOpen {get; private set;}
    public bool BlocksWorldInput {get{return IsOpen;}}
    public void SetOpen(bool value) {IsOpen=value;}
    public void Escape() {SetOpen(!IsOpen);}
    /// <summary>
    /// An open menu freezes simulation whatever the speed. For example, 0.5 s at speed 4 gives 2 s.
    /// </summary>
    public double SimulationSeconds(double elapsed,double speed) {return IsOpen?0d:elapsed*speed;}
}

public sealed class PauseRow {
    public readonly string Id,Key;
    public readonly PauseRowKind Kind;
    public PauseRow(string id,string key,PauseRowKind kind) {Id=id;Key=key;Kind=kind;}
}

public static class PauseMenuModel {
    /// <summary>
    /// Tab order must match the order of the row arrays below.
    /// </summary>
    public static readonly string[] Tabs={"game","sound","display","language","desktop"};
    public static readonly float[] SpeedSteps={1f,2f,4f,8f};
    private static PauseRow Slider(string id,string key) {return new PauseRow(id,key,PauseRowKind.Slider);}
    private static PauseRow Toggle(string id,string key) {return new PauseRow(id,key,PauseRowKind.Toggle);}
    private static PauseRow[] LanguageRows() {
        PauseRow[] rows=new PauseRow[FarmText.Languages.Length];
        for(int i=0;i<rows.Length;i++) rows[i]=new PauseRow(FarmText.Languages[i],null,PauseRowKind.Option);
        return rows;
    }
    private static readonly PauseRow[][] rows={
        new[]{Slider("speed","menu.speed"),Toggle("uniforms","pause.uniforms"),Toggle("autosave","pause.autosave"),Toggle("colony_trade","settings.colony_trade")},
        new[]{Slider("music","pause.music"),Slider("effects","pause.effects"),Slider("ambient","pause.ambient"),Toggle("mute_night","pause.mute_night"),Toggle("desktop_music","pause.desktop_music")},
        new[]{Slider("scale","menu.ui_scale"),Toggle("watercolour","menu.watercolour"),Toggle("fullscreen","pause.fullscreen")},
        LanguageRows(),
        new[]{Toggle("desktop_start","pause.desktop_start"),Toggle("desktop_tag","pause.desktop_tag"),new PauseRow("wallpaper_monitor","wallpaper.monitor",PauseRowKind.Action),new PauseRow("wallpaper_hotkey","wallpaper.hotkey",PauseRowKind.Action),Toggle("windows_startup","wallpaper.windows_startup")}
    };
    /// <summary>
    /// Release builds drop the speed slider from the game tab and reuse the same row objects.
    /// </summary>
    private static readonly PauseRow[] releaseGameRows={rows[0][1],rows[0][2],rows[0][3]};
    public static PauseRow[] Rows(string tab){return Rows(tab,FarmRelease.IsRelease);}
    public static PauseRow[] Rows(string tab,bool release){
        // An unknown tab gives index -1 and throws.
        return release&&tab=="game"?releaseGameRows:rows[Array.IndexOf(Tabs,tab)];
    }
    public static float Unit(float value){return FarmSettingsData.Clamp(value,0f,1f,0f);}
    public static float ValueToX(float unit,float left,float width){return left+Unit(unit)*width;}
    public static float XToValue(float x,float left,float width){return Unit((x-left)/width);}
    /// <summary>
    /// Snaps to 0.05 steps in 0.75..1.5, and the extra .00001 absorbs float error at halves. For
    /// example, 1.02 gives 5.4+0.5, floored to 5, so 1.0, and 1.03 gives 1.05.
    /// </summary>
    public static float SnapScale(float value){return 0.75f+(float)Math.Floor((FarmSettingsData.Clamp(value,0.75f,1.5f,1f)-0.75f)/0.05f+.50001f)*0.05f;}
    public static float SnapSpeed(float value){
        value=FarmSettingsData.Clamp(value,1f,8f,1f);
        int best=0;
        // Using <= sends ties to the higher step: 3 gives 4 and 6 gives 8.
        for(int i=1;i<SpeedSteps.Length;i++) if(Math.Abs(value-SpeedSteps[i])<=Math.Abs(value-SpeedSteps[best])) best=i;
        return SpeedSteps[best];
    }
    /// <summary>
    /// Dividing by 3 assumes four steps, mapping them to 0, 1/3, 2/3 and 1.
    /// </summary>
    public static float SpeedToUnit(float speed){return Array.IndexOf(SpeedSteps,SnapSpeed(speed))/3f;}
    /// <summary>
    /// Rounds to the nearest step: unit 0.5 gives 1.5+0.5, floored to 2, so 4x.
    /// </summary>
    public static float UnitToSpeed(float unit){return SpeedSteps[(int)Math.Floor(Unit(unit)*3f+.5f)];}
    public static float RowCenter(MockupLayout layout,string tab,int index) {
        PauseRow[] rows=Rows(tab);float pitch=layout.Rows.Pitch;
        // Sound toggles stack back from the content's yMax at toggle height, with the last one
        // centred half a toggle inside it.
        if(tab=="sound" && rows[index].Kind==PauseRowKind.Toggle) return MockupLayout.RectOf(layout.Content).yMax-layout.Rows.Toggle.H*(.5f+rows.Length-1-index);
        // The desktop pitch shrinks so all rows fit between the first label and 40 units short of
        // yMax.
        if(tab=="desktop") pitch=Math.Min(pitch,(MockupLayout.RectOf(layout.Content).yMax-layout.Rows.FirstLabelCy-40f)/(rows.Length-1));
        if(rows[index].Kind==PauseRowKind.Option) pitch=Math.Min(pitch,(MockupLayout.RectOf(layout.Content).yMax-layout.Rows.FirstLabelCy-layout.Parts.Toggle[1]*.325f)/(rows.Length-1));
        // The 30-unit gap appears only when the tab starts with a slider, so the release game tab
        // gets none.
        bool gap=rows[index].Kind==PauseRowKind.Toggle && rows[0].Kind==PauseRowKind.Slider;
        return layout.Rows.FirstLabelCy+index*pitch+(gap?30:0);
    }
}
}
