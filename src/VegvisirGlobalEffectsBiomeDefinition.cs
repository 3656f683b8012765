/*
 * Pairs an optional region name with its optional list of status effect definitions, in that YAML
 * order.
 */
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace UsefulRunestones
{
    internal sealed class VegvisirGlobalEffectsBiomeDefinition
    {
        [YamlMember(Order = 1)]
        public string? Biome { get; set; }

        [YamlMember(Order = 2)]
        public List<VegvisirGlobalEffectDefinition>? StatusEffects { get; set; }
    }
}
