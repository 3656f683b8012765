/*
 * Maps one location pin row to a single YAML scalar line and back. On read, the line is split at
 * top-level commas, keeping commas inside brackets with the biome list, and the parts fill the
 * fields by position. On write, values are emitted only up to the last field that is set, so
 * trailing empty fields are left out. Parsing and formatting of the single values goes through
 * ShorthandScalar.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace UsefulRunestones
{
    internal sealed class RunestoneGlobalPinTargetDefinition : IYamlConvertible
    {
        [YamlMember(Order = 1)]
        public string LocationName { get; set; } = "";

        [YamlMember(Order = 2)]
        public float? Chance { get; set; }

        [YamlMember(Order = 3)]
        public string? PinName { get; set; }

        [YamlMember(Order = 4)]
        public string? PinType { get; set; }

        [YamlMember(Order = 5)]
        public List<string>? SourceBiomes { get; set; }

        void IYamlConvertible.Read(
            IParser parser,
            System.Type expectedType,
            ObjectDeserializer nestedObjectDeserializer)
        {
            // Only a plain scalar is accepted. A mapping or sequence row fails here before any
            // field is set.
            if (!parser.TryConsume<Scalar>(out Scalar scalar)) {
                throw new YamlException("runestoneGlobalPins rows must use scalar shorthand: locationName, chance, pinName, pinType, sourceBiomes.");
            }

            ReadShorthand(scalar.Value);
        }

        void IYamlConvertible.Write(IEmitter emitter, ObjectSerializer nestedObjectSerializer)
        {
            emitter.Emit(new Scalar(FormatShorthand()));
        }

        private void ReadShorthand(string rawValue)
        {
            List<string> parts = SplitShorthand(rawValue);
            // Six or more top-level parts fail. Fewer parts leave the later fields null.
            if (parts.Count > 5) {
                throw new YamlException("runestoneGlobalPins rows support at most five comma-separated values: locationName, chance, pinName, pinType, sourceBiomes.");
            }

            // SplitShorthand always returns at least one part, so an empty line gives LocationName
            // "" and every other field null.
            LocationName = parts.Count > 0 ? parts[0].Trim() : "";
            Chance = parts.Count > 1
                ? ShorthandScalar.ParseOptionalFloat(parts[1], "chance", "runestoneGlobalPins", acceptNullLiteral: true)
                : null;
            PinName = parts.Count > 2 ? ShorthandScalar.NormalizeOptionalString(parts[2], acceptNullLiteral: true) : null;
            PinType = parts.Count > 3 ? ShorthandScalar.NormalizeOptionalString(parts[3], acceptNullLiteral: true) : null;
            SourceBiomes = parts.Count > 4 ? ParseSourceBiomes(parts[4]) : null;
        }

        private string FormatShorthand()
        {
            List<string> values = new() { LocationName ?? "" };
            // This is the index of the last field that has a value, and it decides how many values
            // are written. For example, LocationName "Cave" with only PinType "Door" gives 3 and
            // writes "Cave, , , Door", which reads back the same. A whitespace-only name or type
            // counts as unset, and an empty SourceBiomes list is treated like null and left out.
            int requiredValueCount = SourceBiomes != null && SourceBiomes.Count > 0 ? 4
                : !string.IsNullOrWhiteSpace(PinType) ? 3
                : !string.IsNullOrWhiteSpace(PinName) ? 2
                : Chance.HasValue ? 1
                : 0;
            if (requiredValueCount >= 1) {
                values.Add(ShorthandScalar.FormatOptionalFloat(Chance));
            }

            if (requiredValueCount >= 2) {
                values.Add(PinName ?? "");
            }

            if (requiredValueCount >= 3) {
                values.Add(PinType ?? "");
            }

            if (requiredValueCount >= 4) {
                // The brackets keep the commas between biomes inside one part when the line is
                // split again on read.
                values.Add(FormatSourceBiomes(SourceBiomes));
            }

            return string.Join(", ", values);
        }

        internal static List<string> SplitShorthand(string rawValue)
        {
            List<string> parts = new();
            StringBuilder current = new();
            // The depth counts open brackets, so a comma is a field separator only at depth 0. For
            // example, "A, 0.5, [X, Y]" splits into "A", "0.5" and "[X, Y]".
            int bracketDepth = 0;
            string value = rawValue ?? "";
            for (int i = 0; i < value.Length; i++) {
                char ch = value[i];
                switch (ch) {
                    case '[':
                        bracketDepth++;
                        current.Append(ch);
                        break;
                    case ']':
                        bracketDepth--;
                        // A ']' that comes before any matching '[' fails at once instead of at the
                        // end.
                        if (bracketDepth < 0) {
                            throw new YamlException("runestoneGlobalPins sourceBiomes has an unmatched ']'.");
                        }

                        current.Append(ch);
                        break;
                    case ',':
                        if (bracketDepth == 0) {
                            parts.Add(current.ToString().Trim());
                            current.Clear();
                        } else {
                            current.Append(ch);
                        }

                        break;
                    default:
                        current.Append(ch);
                        break;
                }
            }

            if (bracketDepth != 0) {
                throw new YamlException("runestoneGlobalPins sourceBiomes has an unmatched '['.");
            }

            // The last part is always added, so a trailing comma yields a final empty part.
            parts.Add(current.ToString().Trim());
            return parts;
        }

        private static List<string>? ParseSourceBiomes(string rawValue)
        {
            string value = (rawValue ?? "").Trim();
            // A blank value or a case-insensitive "null" gives null, while an explicit "[]" gives
            // an empty list.
            if (value.Length == 0 || string.Equals(value, "null", System.StringComparison.OrdinalIgnoreCase)) {
                return null;
            }

            // A value with neither bracket is one biome, so "Meadows" becomes ["Meadows"].
            if (!value.StartsWith("[", System.StringComparison.Ordinal)
                && !value.EndsWith("]", System.StringComparison.Ordinal)) {
                return new List<string> { value };
            }

            // Reaching here means exactly one of the two brackets is present.
            if (!value.StartsWith("[", System.StringComparison.Ordinal)
                || !value.EndsWith("]", System.StringComparison.Ordinal)) {
                throw new YamlException("runestoneGlobalPins sourceBiomes must use [Biome] or [Biome, Biome] when brackets are used.");
            }

            string inner = value.Substring(1, value.Length - 2).Trim();
            if (inner.Length == 0) {
                return new List<string>();
            }

            // Entries are trimmed and empty ones are dropped, so "[A, , B]" gives ["A", "B"].
            return new List<string>(inner.Split(',')
                .Select(part => part.Trim())
                .Where(part => part.Length > 0));
        }

        private static string FormatSourceBiomes(List<string>? sourceBiomes)
        {
            // FormatShorthand calls this only with a non-empty list, so the "[]" branch is reached
            // only by other callers.
            if (sourceBiomes == null || sourceBiomes.Count == 0) {
                return "[]";
            }

            return "[" + string.Join(", ", sourceBiomes) + "]";
        }
    }
}
