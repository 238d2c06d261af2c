/*
 * Holds the System.Text.Json metadata and write handlers for the job, written-file and failure
 * messages passed between the parent and worker processes. For each message type, a property
 * initializer builds per-property metadata, and a constructor-parameter table lists the same
 * members at the same positions. A serialize handler writes the object straight to a
 * Utf8JsonWriter. Every property is init-only, so the metadata setters throw, and reading builds
 * each object in one step from an argument array whose indices must match both tables. The public
 * type-info properties resolve through Options once and then cache the result.
 */
#nullable disable annotations
#pragma warning disable CS8618 // Non-nullable field is uninitialized.

namespace SelsaRel.Workers.Protocol
{
    /// <summary>Shared source-generated serializer for the parent/worker IPC protocol.</summary>
    internal sealed partial class ProtocolJson : global::System.Text.Json.Serialization.JsonSerializerContext,
        global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the six property descriptors for WriteDocumentJob. The array index of each entry
        /// equals its Position in WriteDocumentJobCtorParamInit, so adding, removing or reordering
        /// a member means changing both places in step.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] WriteDocumentJobPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The size must equal the number of descriptors filled below. A larger size leaves
            // null slots, and a smaller one throws IndexOutOfRangeException when the array is
            // filled.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            // The setter always throws because OutputPath is init-only. Deserialization never
            // calls it and instead passes the value through the constructor-parameter path as a
            // member initializer.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.WriteDocumentJob),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.WriteDocumentJob)obj).OutputPath,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OutputPath",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.WriteDocumentJob).GetProperty("OutputPath", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Type.EmptyTypes, null),
            };

            // Converter is null, so CreatePropertyInfo binds the entry to the string converter
            // resolved from the options.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Because the property is required, reading a WriteDocumentJob whose JSON has no
            // OutputPath property fails with a JsonException instead of leaving it null.
            properties[0].IsRequired = true;
            // These two flags only take effect when the options enforce nullable annotations. In
            // that case a null OutputPath is rejected on write and on read; otherwise they change
            // nothing.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Sources is a List<SourceRef> and is read and written whole through the list
            // metadata. The setter throws for the same init-only reason as OutputPath.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::SelsaRel.Workers.Protocol.SourceRef>> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.WriteDocumentJob),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.WriteDocumentJob)obj).Sources,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sources",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.WriteDocumentJob).GetProperty("Sources", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::SelsaRel.Workers.Protocol.SourceRef>), global::System.Type.EmptyTypes, null),
            };

            // Like OutputPath, Sources is required and marked non-nullable. A job JSON with no
            // sources property therefore cannot be read.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // Pages carries the List<PageRef> for the job and follows the same init-only,
            // read-through-creator rule as the other members.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::SelsaRel.Workers.Protocol.PageRef>> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.WriteDocumentJob),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.WriteDocumentJob)obj).Pages,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Pages",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.WriteDocumentJob).GetProperty("Pages", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::SelsaRel.Workers.Protocol.PageRef>), global::System.Type.EmptyTypes, null),
            };

            // Pages is the third and last required member. A job must name an output path, its
            // sources and its pages to be read at all.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            // Metadata is declared as a nullable PdfMetadataPlan, and its reflection lookup below
            // uses the non-nullable type, since the runtime type is the same.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SelsaRel.Core.Export.PdfMetadataPlan?> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.WriteDocumentJob),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.WriteDocumentJob)obj).Metadata,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Metadata",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.WriteDocumentJob).GetProperty("Metadata", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::SelsaRel.Core.Export.PdfMetadataPlan), global::System.Type.EmptyTypes, null),
            };

            // No required or nullability flags are set here, so a job JSON may omit Metadata. The
            // member is then left null.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // Hashes is typed as a non-nullable FileHashes. Its nested value is described by the
            // context's FileHashes type info, not by a converter set here.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SelsaRel.Core.Export.FileHashes> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.WriteDocumentJob),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.WriteDocumentJob)obj).Hashes,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Hashes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.WriteDocumentJob).GetProperty("Hashes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::SelsaRel.Core.Export.FileHashes), global::System.Type.EmptyTypes, null),
            };

            // Hashes is not marked required. A job JSON without it still reads, and the member
            // keeps the default of its type.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // StampCheck mirrors Hashes: it is init-only, uses the options-resolved converter, and
            // is looked up by name and type only when attributes are requested.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SelsaRel.Core.Export.StampCheck> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.WriteDocumentJob),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.WriteDocumentJob)obj).StampCheck,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StampCheck",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.WriteDocumentJob).GetProperty("StampCheck", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::SelsaRel.Core.Export.StampCheck), global::System.Type.EmptyTypes, null),
            };

            // StampCheck is also optional on read, so a missing property leaves the default value.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            return properties;
        }

        /// <summary>
        /// Writes a WriteDocumentJob directly, without going through the property metadata. Members
        /// are emitted in a fixed order: outputPath, sources, pages, metadata, hashes, stampCheck.
        /// Names come from the PropName_ fields, not from PropertyName.
        /// </summary>
        private void WriteDocumentJobSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SelsaRel.Workers.Protocol.WriteDocumentJob? value)
        {
            // A null job is written as a JSON null literal instead of an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            string? valueOutputPath = value.OutputPath;
            // A null OutputPath is omitted entirely instead of written as null. The same applies
            // below to Sources, Pages and Metadata.
            if (valueOutputPath != null)
            {
                writer.WriteString(PropName_outputPath, valueOutputPath);
            }

            // Non-null lists are handed to ListSourceRefSerializeHandler after the property name,
            // so the array is written as the value of sources.
            global::System.Collections.Generic.List<global::SelsaRel.Workers.Protocol.SourceRef>? valueSources = value.Sources;
            if (valueSources != null)
            {
                writer.WritePropertyName(PropName_sources);
                ListSourceRefSerializeHandler(writer, valueSources);
            }

            // Pages takes the same path as Sources, using ListPageRefSerializeHandler for the
            // array.
            global::System.Collections.Generic.List<global::SelsaRel.Workers.Protocol.PageRef>? valuePages = value.Pages;
            if (valuePages != null)
            {
                writer.WritePropertyName(PropName_pages);
                ListPageRefSerializeHandler(writer, valuePages);
            }

            // Metadata is the only member the read tables mark nullable, and like the others it is
            // skipped here when null.
            global::SelsaRel.Core.Export.PdfMetadataPlan? valueMetadata = value.Metadata;
            if (valueMetadata != null)
            {
                writer.WritePropertyName(PropName_metadata);
                PdfMetadataPlanSerializeHandler(writer, valueMetadata);
            }

            // Hashes and StampCheck get no null check, so both properties are always present in
            // the written JSON.
            global::SelsaRel.Core.Export.FileHashes valueHashes = value.Hashes;
            writer.WritePropertyName(PropName_hashes);
            // Serializing through this.FileHashes keeps the nested value on the same context and
            // options as the outer job.
            global::System.Text.Json.JsonSerializer.Serialize(writer, valueHashes, this.FileHashes);
            global::SelsaRel.Core.Export.StampCheck valueStampCheck = value.StampCheck;
            writer.WritePropertyName(PropName_stampCheck);
            // StampCheck is written through the context's StampCheck type info, in the same way as
            // Hashes.
            global::System.Text.Json.JsonSerializer.Serialize(writer, valueStampCheck, this.StampCheck);
            
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the members that the read path collects before building a WriteDocumentJob. Each
        /// Position is the index into the argument array and matches the property array built in
        /// WriteDocumentJobPropInit.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] WriteDocumentJobCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // With IsMemberInitializer set, each value is assigned through an object
                // initializer rather than passed to a constructor parameter. This is how init-only
                // members get set when their setters throw.
                Name = "OutputPath",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Sources",
                ParameterType = typeof(global::System.Collections.Generic.List<global::SelsaRel.Workers.Protocol.SourceRef>),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Pages",
                ParameterType = typeof(global::System.Collections.Generic.List<global::SelsaRel.Workers.Protocol.PageRef>),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Metadata",
                ParameterType = typeof(global::SelsaRel.Core.Export.PdfMetadataPlan),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Hashes",
                ParameterType = typeof(global::SelsaRel.Core.Export.FileHashes),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "StampCheck",
                ParameterType = typeof(global::SelsaRel.Core.Export.StampCheck),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };
        /// <summary>
        /// Defines the source generated JSON serialization metadata for the <see cref="global::SelsaRel.Workers.Protocol.WrittenFileInfo"/> type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.WrittenFileInfo> WrittenFileInfo
        {
            // The first access resolves the type info through Options and stores it in
            // _WrittenFileInfo, and later accesses return the cached instance. The cast requires
            // the options to yield a JsonTypeInfo<WrittenFileInfo>.
            get => _WrittenFileInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.WrittenFileInfo>)Options.GetTypeInfo(typeof(global::SelsaRel.Workers.Protocol.WrittenFileInfo));
        }

        /// <summary>
        /// Produces the metadata for WrittenFileInfo, the per-file report with size, hash and stamp
        /// counts. It is used when the options ask this context for that type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.WrittenFileInfo> Create_WrittenFileInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options carry a converter for WrittenFileInfo added at runtime, that
            // converter's type info is returned and the metadata below is skipped. Only the
            // OriginatingResolver assignment still runs.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SelsaRel.Workers.Protocol.WrittenFileInfo>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.WrittenFileInfo> jsonTypeInfo))
            {
                // ObjectCreator is null, so there is no create-then-set path, which the throwing
                // setters would break anyway. Reading always fills args by the Position values and
                // then builds the object. For example, {"length":2048,"stampedPages":3} yields
                // args [2048L, null, null, 3, null], giving Length 2048 and StampedPages 3 with
                // the rest null.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SelsaRel.Workers.Protocol.WrittenFileInfo> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SelsaRel.Workers.Protocol.WrittenFileInfo() { Length = (long)args[0], Sha256 = (string?)args[1], StampsNotFitting = (global::System.Collections.Generic.List<int>?)args[2], StampedPages = (int?)args[3], CheckedPages = (int?)args[4] },
                    PropertyMetadataInitializer = _ => WrittenFileInfoPropInit(options),
                    ConstructorParameterMetadataInitializer = WrittenFileInfoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.WrittenFileInfo).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = WrittenFileInfoSerializeHandler
                };

                // CreateObjectInfo ties the creator, both metadata initializers and the fast
                // SerializeHandler to these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling means Length and the page counts follow the options'
                // number handling, such as whether quoted numbers are accepted.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks the type info as coming from this context, including when the
            // runtime-converter branch supplied it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the five WrittenFileInfo descriptors, none of them required. Any subset of
        /// properties may appear in the JSON, and each missing one keeps the default its creator
        /// argument carries: 0 for Length and null for the others.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] WrittenFileInfoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The size must equal the five descriptors below and the five constructor-parameter
            // entries.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            // Length is a plain long, so it can never be absent from the object, only zero.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.WrittenFileInfo),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.WrittenFileInfo)obj).Length,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Length",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.WrittenFileInfo).GetProperty("Length", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Int64), global::System.Type.EmptyTypes, null),
            };

            // Length has no required flag, so a report without it reads as Length 0.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Sha256 is a nullable string. A report may legitimately carry no hash.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.WrittenFileInfo),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.WrittenFileInfo)obj).Sha256,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sha256",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.WrittenFileInfo).GetProperty("Sha256", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Type.EmptyTypes, null),
            };

            // No nullability flags are set for Sha256, so null is accepted on read whatever the
            // options enforce.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // StampsNotFitting is an optional list of ints that is read and written as a whole
            // array.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<int>?> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.WrittenFileInfo),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.WrittenFileInfo)obj).StampsNotFitting,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StampsNotFitting",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.WrittenFileInfo).GetProperty("StampsNotFitting", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<int>), global::System.Type.EmptyTypes, null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // StampedPages is a nullable int, so an absent count stays distinct from a count of 0.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.WrittenFileInfo),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.WrittenFileInfo)obj).StampedPages,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StampedPages",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.WrittenFileInfo).GetProperty("StampedPages", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Type.EmptyTypes, null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // CheckedPages follows the same nullable-int rule as StampedPages.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.WrittenFileInfo),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.WrittenFileInfo)obj).CheckedPages,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CheckedPages",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.WrittenFileInfo).GetProperty("CheckedPages", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Type.EmptyTypes, null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        /// <summary>
        /// Writes a WrittenFileInfo in the order length, sha256, stampsNotFitting, stampedPages,
        /// checkedPages, skipping any member that is null. For example, Length 2048, Sha256 null,
        /// StampsNotFitting [3, 7], StampedPages 12 and CheckedPages null write only length,
        /// stampsNotFitting and stampedPages.
        /// </summary>
        private void WrittenFileInfoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SelsaRel.Workers.Protocol.WrittenFileInfo? value)
        {
            // A null report is written as a JSON null literal instead of an object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Length has no null state, so it is always written, even when it is 0.
            long valueLength = value.Length;
            writer.WriteNumber(PropName_length, valueLength);
            // An omitted Sha256 reads back as null through the creator, so leaving it out
            // round-trips the same as writing null.
            string? valueSha256 = value.Sha256;
            if (valueSha256 != null)
            {
                writer.WriteString(PropName_sha256, valueSha256);
            }

            // The int list is written by ListInt32SerializeHandler as the value of
            // stampsNotFitting.
            global::System.Collections.Generic.List<int>? valueStampsNotFitting = value.StampsNotFitting;
            if (valueStampsNotFitting != null)
            {
                writer.WritePropertyName(PropName_stampsNotFitting);
                ListInt32SerializeHandler(writer, valueStampsNotFitting);
            }

            int? valueStampedPages = value.StampedPages;
            if (valueStampedPages != null)
            {
                writer.WritePropertyName(PropName_stampedPages);
                // Null is already excluded by the check above, so the NullableInt32 type info
                // always writes a plain number here.
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueStampedPages, this.NullableInt32);
            }

            // CheckedPages takes the same omit-when-null path as StampedPages.
            int? valueCheckedPages = value.CheckedPages;
            if (valueCheckedPages != null)
            {
                writer.WritePropertyName(PropName_checkedPages);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueCheckedPages, this.NullableInt32);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Each Position here is the index the WrittenFileInfo creator reads from args, in the
        /// order Length, Sha256, StampsNotFitting, StampedPages, CheckedPages. Changing this order
        /// without changing the creator's casts would mix up values or throw an
        /// InvalidCastException.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] WrittenFileInfoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Length is the only entry marked non-nullable, matching its value type.
                Name = "Length",
                ParameterType = typeof(long),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Sha256",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "StampsNotFitting",
                ParameterType = typeof(global::System.Collections.Generic.List<int>),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "StampedPages",
                ParameterType = typeof(int?),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "CheckedPages",
                ParameterType = typeof(int?),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true
            }
        };
        /// <summary>
        /// Defines the source generated JSON serialization metadata for the <see cref="global::SelsaRel.Workers.Protocol.WorkerFailure"/> type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.WorkerFailure> WorkerFailure
        {
            // Resolves the WorkerFailure metadata through Options on first access and caches it in
            // _WorkerFailure, the same lazy pattern as WrittenFileInfo.
            get => _WorkerFailure ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.WorkerFailure>)Options.GetTypeInfo(typeof(global::SelsaRel.Workers.Protocol.WorkerFailure));
        }
    }
}
#pragma warning restore CS8618, CS0618 // Non-nullable field is uninitialized. Some nullability attributes are unsupported by the source generator (see https://github.com/dotnet/runtime/issues/112546).
#nullable enable annotations
