#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS8602
#pragma warning disable CS8604
namespace SelsaRel.Workers.Protocol
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.JsonSerializerDefaults.General, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SelsaRel.Workers.Protocol.ParentMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SelsaRel.Workers.Protocol.WorkerMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SelsaRel.Workers.Protocol.WorkerFailure))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    internal sealed partial class ProtocolJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void HelloMessageSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SelsaRel.Workers.Protocol.HelloMessage? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            writer.WriteNumber(PropName_protocolVersion, value.ProtocolVersion);
            writer.WriteNumber(PropName_processId, value.ProcessId);
            if (value.TesseractVersion is string valueTesseractVersion)
            {
                writer.WriteString(PropName_tesseractVersion, valueTesseractVersion);
            }
            if (value.OcrError is string valueOcrError)
            {
                writer.WriteString(PropName_ocrError, valueOcrError);
            }
            if (value.Languages is { } valueLanguages)
            {
                writer.WritePropertyName(PropName_languages);
                ListStringSerializeHandler(writer, valueLanguages);
            }
            writer.WriteEndObject();
        }
        
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HelloMessageCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "ProtocolVersion",
                ParameterType = typeof(int),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ProcessId",
                ParameterType = typeof(int),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "TesseractVersion",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "OcrError",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Languages",
                ParameterType = typeof(global::System.Collections.Generic.List<string>),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.JobError> JobError
        {
            get => _JobError ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.JobError>)Options.GetTypeInfo(typeof(global::SelsaRel.Workers.Protocol.JobError));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.JobError> Create_JobError(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SelsaRel.Workers.Protocol.JobError>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.JobError> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SelsaRel.Workers.Protocol.JobError>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SelsaRel.Workers.Protocol.JobError(){
                        Category = (global::SelsaRel.Workers.Protocol.ErrorCategory)args[0],
                        Type = (string)args[1],
                        Message = (string)args[2],
                        FilePath = (string)args[3],
                        PdfError = (global::System.Nullable<global::SelsaRel.Pdf.PdfOpenError>)args[4],
                        Detail = (string)args[5],
                    },
                    PropertyMetadataInitializer = _ => JobErrorPropInit(options),
                    ConstructorParameterMetadataInitializer = JobErrorCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.JobError).GetConstructor(
                            global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance,
                            binder: null,
                            global::System.Array.Empty<global::System.Type>(),
                            modifiers: null),
                    SerializeHandler = JobErrorSerializeHandler,
                };
            
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SelsaRel.Workers.Protocol.JobError>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] JobErrorPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SelsaRel.Workers.Protocol.ErrorCategory>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.JobError),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.JobError)obj).Category,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Category",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.JobError).GetProperty("Category", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::SelsaRel.Workers.Protocol.ErrorCategory), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.JobError),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.JobError)obj).Type,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.JobError).GetProperty("Type", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsRequired = true;
        
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.JobError),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.JobError)obj).Message,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.JobError).GetProperty("Message", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsRequired = true;
        
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.JobError),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.JobError)obj).FilePath,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FilePath",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.JobError).GetProperty("FilePath", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::SelsaRel.Pdf.PdfOpenError>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.JobError),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.JobError)obj).PdfError,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PdfError",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.JobError).GetProperty("PdfError", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Nullable<global::SelsaRel.Pdf.PdfOpenError>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.JobError),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.JobError)obj).Detail,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Detail",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.JobError).GetProperty("Detail", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            return properties;
        }

        private void JobErrorSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SelsaRel.Workers.Protocol.JobError? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_category);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Category, this.ErrorCategory);
            if (value.Type is string valueType)
            {
                writer.WriteString(PropName_type, valueType);
            }
            if (value.Message is string valueMessage)
            {
                writer.WriteString(PropName_message, valueMessage);
            }
            if (value.FilePath is string valueFilePath)
            {
                writer.WriteString(PropName_filePath, valueFilePath);
            }
            if (value.PdfError is { } valuePdfError)
            {
                writer.WritePropertyName(PropName_pdfError);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valuePdfError, NullablePdfOpenError);
            }
            if (value.Detail is string valueDetail)
            {
                writer.WriteString(PropName_detail, valueDetail);
            }
            writer.WriteEndObject();
        }
        
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] JobErrorCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Category",
                ParameterType = typeof(global::SelsaRel.Workers.Protocol.ErrorCategory),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Type",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Message",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "FilePath",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "PdfError",
                ParameterType = typeof(global::System.Nullable<global::SelsaRel.Pdf.PdfOpenError>),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Detail",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.JobKind> JobKind
        {
            get => _JobKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.JobKind>)Options.GetTypeInfo(typeof(global::SelsaRel.Workers.Protocol.JobKind));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.JobKind> Create_JobKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SelsaRel.Workers.Protocol.JobKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.JobKind> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::SelsaRel.Workers.Protocol.JobKind), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::SelsaRel.Workers.Protocol.JobKind>(), options, isNonNullableValueType: true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SelsaRel.Workers.Protocol.JobKind>(options, converter);
            }
            
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.JobRequest> JobRequest
        {
            get => _JobRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.JobRequest>)Options.GetTypeInfo(typeof(global::SelsaRel.Workers.Protocol.JobRequest));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.JobRequest> Create_JobRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SelsaRel.Workers.Protocol.JobRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SelsaRel.Workers.Protocol.JobRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SelsaRel.Workers.Protocol.JobRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SelsaRel.Workers.Protocol.JobRequest(){
                        Id = (long)args[0],
                        Kind = (global::SelsaRel.Workers.Protocol.JobKind)args[1],
                        Write = (global::SelsaRel.Workers.Protocol.WriteDocumentJob)args[2],
                        Page = (global::SelsaRel.Workers.Protocol.PageJob)args[3],
                        Ocr = (global::SelsaRel.Workers.Protocol.OcrJobSettings)args[4],
                        Source = (global::SelsaRel.Workers.Protocol.SourceRef)args[5],
                    },
                    PropertyMetadataInitializer = _ => JobRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = JobRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.JobRequest).GetConstructor(
                            global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance,
                            binder: null,
                            global::System.Array.Empty<global::System.Type>(),
                            modifiers: null),
                    SerializeHandler = JobRequestSerializeHandler,
                };
            
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SelsaRel.Workers.Protocol.JobRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] JobRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.JobRequest),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.JobRequest)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.JobRequest).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SelsaRel.Workers.Protocol.JobKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.JobRequest),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.JobRequest)obj).Kind,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.JobRequest).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::SelsaRel.Workers.Protocol.JobKind), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SelsaRel.Workers.Protocol.WriteDocumentJob>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.JobRequest),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.JobRequest)obj).Write,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Write",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.JobRequest).GetProperty("Write", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::SelsaRel.Workers.Protocol.WriteDocumentJob), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SelsaRel.Workers.Protocol.PageJob>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.JobRequest),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.JobRequest)obj).Page,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Page",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.JobRequest).GetProperty("Page", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::SelsaRel.Workers.Protocol.PageJob), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SelsaRel.Workers.Protocol.OcrJobSettings>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.JobRequest),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.JobRequest)obj).Ocr,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ocr",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.JobRequest).GetProperty("Ocr", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::SelsaRel.Workers.Protocol.OcrJobSettings), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SelsaRel.Workers.Protocol.SourceRef>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SelsaRel.Workers.Protocol.JobRequest),
                Converter = null,
                Getter = static obj => ((global::SelsaRel.Workers.Protocol.JobRequest)obj).Source,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Source",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SelsaRel.Workers.Protocol.JobRequest).GetProperty("Source", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::SelsaRel.Workers.Protocol.SourceRef), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            return properties;
        }
    }
}
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS8602
#pragma warning restore CS8604
