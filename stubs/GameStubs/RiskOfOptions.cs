// Stand-in for RiskOfOptions, the game's settings menu mod, which NuGet does not serve: it keeps the
// options the plug-in registers, and a host changes a setting through them.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static readonly List<BaseOption> Options = new List<BaseOption>();

        public static void AddOption(BaseOption option) => Options.Add(option);
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class SliderConfig
    {
        public float min = 0f;
        public float max = 100f;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase configEntry) { ConfigEntry = configEntry; }

        public ConfigEntryBase ConfigEntry { get; }
    }

    public class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase configEntry) : base(configEntry) { }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry) { }
    }

    public class SliderOption : BaseOption
    {
        public SliderOption(ConfigEntry<float> configEntry, OptionConfigs.SliderConfig config) : base(configEntry) { }
    }
}
