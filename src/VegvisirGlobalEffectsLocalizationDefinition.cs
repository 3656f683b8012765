/*
 * Holds the optional message texts for the per-region status effects, each written in the YAML
 * order that its Order attribute fixes.
 */
using YamlDotNet.Serialization;

namespace UsefulRunestones
{
    internal sealed class VegvisirGlobalEffectsLocalizationDefinition
    {
        [YamlMember(Order = 1)]
        public string? MessageVegvisirEffectReceived { get; set; }

        [YamlMember(Order = 2)]
        public string? MessageVegvisirClearStatus { get; set; }

        [YamlMember(Order = 3)]
        public string? MessageVegvisirBuffCooldown { get; set; }

        [YamlMember(Order = 4)]
        public string? MessageVegvisirAlreadyActive { get; set; }
    }
}
