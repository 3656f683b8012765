/*
 * Reads the `vegvisirGlobalEffects` section through `IYamlConvertible`: a sequence of single-key
 * maps, each key a biome name or All and each value a sequence of effect rows. Biome rows keep
 * their file order, and a key with no rows leaves its list null. Writing mirrors reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace UsefulRunestones
{
    internal sealed class VegvisirGlobalEffectsDefinition : IYamlConvertible
    {
        [YamlMember(Order = 1)]
        public List<VegvisirGlobalEffectsBiomeDefinition> Biomes { get; set; }

        /// <summary>
        /// Any other shape, such as a map with two keys, fails at a `Consume`, and the whole parse
        /// is rejected.
        /// </summary>
        void IYamlConvertible.Read(IParser parser, Type expectedType, ObjectDeserializer nestedObjectDeserializer)
        {
            var biomes = new List<VegvisirGlobalEffectsBiomeDefinition>();
            parser.Consume<SequenceStart>();
            while (!parser.Accept<SequenceEnd>(out _))
            {
                parser.Consume<MappingStart>();
                string biome = parser.Consume<Scalar>().Value;
                // An empty value deserializes to null, so the row keeps no effect list.
                var statusEffects = (List<VegvisirGlobalEffectDefinition>)nestedObjectDeserializer(typeof(List<VegvisirGlobalEffectDefinition>));
                parser.Consume<MappingEnd>();
                biomes.Add(new VegvisirGlobalEffectsBiomeDefinition { Biome = biome, StatusEffects = statusEffects });
            }

            parser.Consume<SequenceEnd>();
            Biomes = biomes;
        }

        /// <summary>
        /// A null biome, as normalization stores All, is written as All; a null list as an empty
        /// value.
        /// </summary>
        void IYamlConvertible.Write(IEmitter emitter, ObjectSerializer nestedObjectSerializer)
        {
            emitter.Emit(new SequenceStart(null, null, false, SequenceStyle.Block));
            foreach (VegvisirGlobalEffectsBiomeDefinition biome in Biomes ?? Enumerable.Empty<VegvisirGlobalEffectsBiomeDefinition>())
            {
                emitter.Emit(new MappingStart(null, null, false, MappingStyle.Block));
                emitter.Emit(new Scalar(biome.Biome ?? "All"));
                if (biome.StatusEffects == null)
                {
                    emitter.Emit(new Scalar(""));
                }
                else
                {
                    nestedObjectSerializer(biome.StatusEffects);
                }

                emitter.Emit(new MappingEnd());
            }

            emitter.Emit(new SequenceEnd());
        }
    }
}
