/*
 * Maps one Vegvisir status effect row to a single YAML scalar line and back, like the location pin
 * row: statusEffect, durationSeconds, cooldownSeconds, weight, effectPrefab. On read, the line is
 * split with the pin row's splitter and the parts fill the fields by position; on write, values are
 * emitted only up to the last field that is set. Single values go through ShorthandScalar.
 */
using System.Collections.Generic;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace UsefulRunestones
{
    internal sealed class VegvisirGlobalEffectDefinition : IYamlConvertible
    {
        [YamlMember(Order = 1)]
        public string StatusEffect { get; set; } = "";

        [YamlMember(Order = 2)]
        public float? DurationSeconds { get; set; }

        [YamlMember(Order = 3)]
        public float? CooldownSeconds { get; set; }

        [YamlMember(Order = 4)]
        public float? Weight { get; set; }

        [YamlMember(Order = 5)]
        public string? EffectPrefab { get; set; }

        void IYamlConvertible.Read(
            IParser parser,
            System.Type expectedType,
            ObjectDeserializer nestedObjectDeserializer)
        {
            // Only a plain scalar is accepted, as for pin rows.
            if (!parser.TryConsume<Scalar>(out Scalar scalar)) {
                throw new YamlException("vegvisirGlobalEffects rows must use scalar shorthand: statusEffect, durationSeconds, cooldownSeconds, weight, effectPrefab.");
            }

            List<string> parts = RunestoneGlobalPinTargetDefinition.SplitShorthand(scalar.Value);
            // Six or more parts fail. Fewer parts leave the later fields null.
            if (parts.Count > 5) {
                throw new YamlException("vegvisirGlobalEffects rows support at most five comma-separated values: statusEffect, durationSeconds, cooldownSeconds, weight, effectPrefab.");
            }

            StatusEffect = parts[0].Trim();
            DurationSeconds = parts.Count > 1 ? ShorthandScalar.ParseOptionalFloat(parts[1], "durationSeconds", "vegvisirGlobalEffects", acceptNullLiteral: true) : null;
            CooldownSeconds = parts.Count > 2 ? ShorthandScalar.ParseOptionalFloat(parts[2], "cooldownSeconds", "vegvisirGlobalEffects", acceptNullLiteral: true) : null;
            Weight = parts.Count > 3 ? ShorthandScalar.ParseOptionalFloat(parts[3], "weight", "vegvisirGlobalEffects", acceptNullLiteral: true) : null;
            EffectPrefab = parts.Count > 4 ? ShorthandScalar.NormalizeOptionalString(parts[4], acceptNullLiteral: true) : null;
        }

        void IYamlConvertible.Write(IEmitter emitter, ObjectSerializer nestedObjectSerializer)
        {
            List<string> values = new() {
                StatusEffect ?? "",
                ShorthandScalar.FormatOptionalFloat(DurationSeconds),
                ShorthandScalar.FormatOptionalFloat(CooldownSeconds),
                ShorthandScalar.FormatOptionalFloat(Weight),
                EffectPrefab ?? ""
            };
            // Trailing empty values are left out, so "Rested, 240" is written back as it was read.
            while (values.Count > 1 && values[values.Count - 1].Length == 0) {
                values.RemoveAt(values.Count - 1);
            }

            emitter.Emit(new Scalar(string.Join(", ", values)));
        }
    }
}
