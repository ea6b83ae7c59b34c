/*
 * Loads the mod's settings when the game constructs the mod, and keeps them in a static field read
 * by the pads' spawn code. It also draws a slider that sets per-pad wattage in 50 W steps from 0
 * to 1000, saved with a default of 200.
 */
using UnityEngine;
using Verse;

namespace RimWorldTeleporter
{
    // 传送器模组设置管理
    public class TeleporterMod : Mod
    {
        public static TeleporterModSettings settings;

        public TeleporterMod(ModContentPack content) : base(content)
        {
            settings = GetSettings<TeleporterModSettings>();
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);

            listing.Label("传送器功耗设置");
            listing.Gap(6f);

            listing.Label("每个传送器功耗：" + settings.powerConsumption + "W");
            // The slider value is truncated and then floored to a multiple of 50; for example,
            // 437.8 becomes 437 and then 400.
            int val = (int)listing.Slider(settings.powerConsumption, 0, 1000);
            // 对齐到50瓦
            val = (val / 50) * 50;
            if (val < 0) val = 0;
            if (val > 1000) val = 1000;
            // The value is stored each time the window is drawn; pads pick it up only when they
            // are freshly spawned.
            settings.powerConsumption = val;

            listing.Gap();
            listing.Label("提示：修改后需要重新建造传送器才能生效。");
            listing.End();
            base.DoSettingsWindowContents(inRect);
        }

        public override string SettingsCategory()
        {
            return "Teleporter Mod - 传送器模组";
        }

        public override void WriteSettings()
        {
            base.WriteSettings();
        }
    }

    // 传送器模组设置
    public class TeleporterModSettings : ModSettings
    {
        /// <summary>
        /// Wattage written into the pad def's power properties; it defaults to 200 W.
        /// </summary>
        public int powerConsumption = 200;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref powerConsumption, "powerConsumption", 200);
        }
    }
}
