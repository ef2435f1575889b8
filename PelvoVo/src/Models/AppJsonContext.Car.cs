/*
 * Describes the car request and response models to System.Text.Json through fixed tables of
 * getters, constructor parameters and direct writer calls. For each model, a Create_ method either
 * keeps the type info returned by the runtime-converter check or builds one from a property
 * initializer, a constructor-parameter table and a serialize handler. Deserialization always goes
 * through each model's parameterized constructor, because every property setter throws. The public
 * ErrorResponse and HasModelNameResponse properties fetch their metadata lazily through Options
 * and cache it. Constructor lambdas, parameter positions, property arrays and write calls must all
 * follow the same member order and types.
 */
namespace PelvoVo.Models
{
    using PelvoVo.Models.Car;
    using System;
    using System.Reflection;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    public partial class AppJsonContext: JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the JSON contract for CarDataRequest from the given options; it is reached with
        /// the options being resolved, not with this context's own Options.
        /// </summary>
        private JsonTypeInfo<CarDataRequest> Create_CarDataRequest(JsonSerializerOptions options)
        {
            // When the helper returns true, its out value is used unchanged and the whole metadata
            // block below is skipped; only OriginatingResolver is still stamped on it.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelvoVo.Models.Car.CarDataRequest>(options, out JsonTypeInfo<global::PelvoVo.Models.Car.CarDataRequest> jsonTypeInfo))
            {
                // Ties the object contract together: creation through the constructor, lazy
                // property and parameter tables, reflection-based attribute lookup, and a direct
                // write path.
                JsonObjectInfoValues<global::PelvoVo.Models.Car.CarDataRequest> objectInfo = new JsonObjectInfoValues<global::PelvoVo.Models.Car.CarDataRequest>
                {
                    // With no parameterless creator, reading always calls the seven-argument
                    // constructor, and args is filled by each parameter's Position. The casts are
                    // unchecked against that table: if Root moved away from Position 1, the (int)
                    // unboxing would throw InvalidCastException.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::PelvoVo.Models.Car.CarDataRequest((string)args[0], (int)args[1], (string)args[2], (string)args[3], (string)args[4], (string)args[5], (string)args[6]),
                    PropertyMetadataInitializer = _ => CarDataRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = CarDataRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::PelvoVo.Models.Car.CarDataRequest).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, [typeof(string), typeof(int), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string)], modifiers: null),
                    SerializeHandler = CarDataRequestSerializeHandler
                };
                
                // Turns the collected delegates into a JsonTypeInfo; the property and parameter
                // initializers run later, when the library first needs them.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::PelvoVo.Models.Car.CarDataRequest>(options, objectInfo);
                // Null means no type-level override, so number handling falls back to whatever the
                // options specify.
                jsonTypeInfo.NumberHandling = null;
            }
            
            // Set on both paths so the returned metadata reports this context as its resolver,
            // including a type info that came from the runtime-converter check.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        /// <summary>
        /// Returns the seven property descriptors in constructor order. Reading uses only the
        /// getters, because every setter throws and values come in through the constructor instead.
        /// </summary>
        private static JsonPropertyInfo[] CarDataRequestPropInit(JsonSerializerOptions options)
        {
            // The size must match the seven indexed assignments below; adding a member without
            // resizing would throw IndexOutOfRangeException.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[7];
            
            JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelvoVo.Models.Car.CarDataRequest),
                Converter = null,
                Getter = static obj => ((global::PelvoVo.Models.Car.CarDataRequest)obj).HeadunitUid,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HeadunitUid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelvoVo.Models.Car.CarDataRequest).GetProperty("HeadunitUid", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: [], modifiers: null),
            };
            
            // HeadunitUid is a string that is marked non-nullable on both get and set, which the
            // library enforces only when the options turn on RespectNullableAnnotations.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            
            JsonPropertyInfoValues<int> info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelvoVo.Models.Car.CarDataRequest),
                Converter = null,
                Getter = static obj => ((global::PelvoVo.Models.Car.CarDataRequest)obj).Root,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Root",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelvoVo.Models.Car.CarDataRequest).GetProperty("Root", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(int), types: [], modifiers: null),
            };
            // Root is an int, so it carries no nullability flags; its value is always written as a
            // JSON number.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<int>(options, info1);
            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelvoVo.Models.Car.CarDataRequest),
                Converter = null,
                Getter = static obj => ((global::PelvoVo.Models.Car.CarDataRequest)obj).Firmware,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Firmware",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelvoVo.Models.Car.CarDataRequest).GetProperty("Firmware", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: [], modifiers: null),
            };
            // Firmware, AndroidVersion, CpuAbi and Tuid keep the default nullability, matching
            // their IsNullable = true constructor parameters, so null is accepted for them.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            JsonPropertyInfoValues<string> info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelvoVo.Models.Car.CarDataRequest),
                Converter = null,
                Getter = static obj => ((global::PelvoVo.Models.Car.CarDataRequest)obj).AndroidVersion,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AndroidVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelvoVo.Models.Car.CarDataRequest).GetProperty("AndroidVersion", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: [], modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            JsonPropertyInfoValues<string> info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelvoVo.Models.Car.CarDataRequest),
                Converter = null,
                Getter = static obj => ((global::PelvoVo.Models.Car.CarDataRequest)obj).CpuAbi,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CpuAbi",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelvoVo.Models.Car.CarDataRequest).GetProperty("CpuAbi", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: [], modifiers: null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            JsonPropertyInfoValues<string> info5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelvoVo.Models.Car.CarDataRequest),
                Converter = null,
                Getter = static obj => ((global::PelvoVo.Models.Car.CarDataRequest)obj).Tuid,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tuid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelvoVo.Models.Car.CarDataRequest).GetProperty("Tuid", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: [], modifiers: null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
            JsonPropertyInfoValues<string> info6 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelvoVo.Models.Car.CarDataRequest),
                Converter = null,
                Getter = static obj => ((global::PelvoVo.Models.Car.CarDataRequest)obj).Vin,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Vin",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelvoVo.Models.Car.CarDataRequest).GetProperty("Vin", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: [], modifiers: null),
            };
            // Vin is the second string declared non-nullable, mirroring IsNullable = false on its
            // constructor parameter at Position 6.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;
            
            // The array order is the order the library uses for this contract, so it is kept
            // identical to the constructor's parameter order.
            return properties;
        }
        
        /// <summary>
        /// Writes a CarDataRequest straight to the writer without walking the property table; the
        /// library uses this direct path when the options allow it, otherwise it uses the metadata.
        /// </summary>
        private void CarDataRequestSerializeHandler(Utf8JsonWriter writer, global::PelvoVo.Models.Car.CarDataRequest? value)
        {
            // A null instance becomes the JSON literal null instead of an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            // Members are written in fixed constructor order; a null string such as Firmware comes
            // out as JSON null, because WriteString writes null for a null value.
            writer.WriteStartObject();
            writer.WriteString(PropName_HeadunitUid, value.HeadunitUid);
            // Root is written as a bare number, so a value of 1 appears as 1 rather than "1".
            writer.WriteNumber(PropName_Root, value.Root);
            writer.WriteString(PropName_Firmware, value.Firmware);
            writer.WriteString(PropName_AndroidVersion, value.AndroidVersion);
            writer.WriteString(PropName_CpuAbi, value.CpuAbi);
            writer.WriteString(PropName_Tuid, value.Tuid);
            writer.WriteString(PropName_Vin, value.Vin);
            writer.WriteEndObject();
        }
        
        /// <summary>
        /// Maps each constructor argument to its slot in the args array used by the creator lambda;
        /// Position and ParameterType here must agree with that lambda's indexes and casts.
        /// </summary>
        private static JsonParameterInfoValues[] CarDataRequestCtorParamInit() => [
            new()
            {
                // IsNullable false on HeadunitUid and Vin, and true on the four optional strings,
                // lets the library reject a JSON null for the first two when nullable annotations
                // are respected.
                Name = "HeadunitUid",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Root",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Firmware",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "AndroidVersion",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "CpuAbi",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Tuid",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Vin",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        ];
        /// <summary>
        /// Public entry point for ErrorResponse metadata, resolved through this context's Options
        /// so that options-level customization applies.
        /// </summary>
        public JsonTypeInfo<ErrorResponse> ErrorResponse
        {
            // The first read asks Options for the type info and stores it in the backing field,
            // and later reads return that instance. The check-then-assign is not locked, so two
            // first reads on different threads may each resolve, and the last write wins.
            get => _ErrorResponse ?? (_ErrorResponse = (JsonTypeInfo<ErrorResponse>)Options.GetTypeInfo(typeof(ErrorResponse)));
        }
        
        /// <summary>
        /// Same construction as for CarDataRequest, reduced to ErrorResponse's two constructor
        /// arguments.
        /// </summary>
        private JsonTypeInfo<ErrorResponse> Create_ErrorResponse(JsonSerializerOptions options)
        {
            // A true result means the helper already produced the type info, so the object
            // metadata below is not built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelvoVo.Models.Car.ErrorResponse>(options, out JsonTypeInfo<global::PelvoVo.Models.Car.ErrorResponse> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::PelvoVo.Models.Car.ErrorResponse> objectInfo = new JsonObjectInfoValues<global::PelvoVo.Models.Car.ErrorResponse>
                {
                    // Reading calls the (int, string) constructor: args[0] is unboxed as the Error
                    // code and args[1] is cast to the Message string, following
                    // ErrorResponseCtorParamInit.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::PelvoVo.Models.Car.ErrorResponse((int)args[0], (string)args[1]),
                    PropertyMetadataInitializer = _ => ErrorResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = ErrorResponseCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::PelvoVo.Models.Car.ErrorResponse).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, [typeof(int), typeof(string)], modifiers: null),
                    SerializeHandler = ErrorResponseSerializeHandler
                };
                
                // Property and parameter tables are supplied as callbacks, so
                // ErrorResponsePropInit runs only when the library first needs the members.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::PelvoVo.Models.Car.ErrorResponse>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        /// <summary>
        /// Describes ErrorResponse's two members. Both setters throw, so the values reach the
        /// object only through its constructor.
        /// </summary>
        private static JsonPropertyInfo[] ErrorResponsePropInit(JsonSerializerOptions options)
        {
            // Two slots, one for Error and one for Message; the size has to follow the members
            // assigned below.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
            
            JsonPropertyInfoValues<int> info8 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelvoVo.Models.Car.ErrorResponse),
                Converter = null,
                Getter = static obj => ((global::PelvoVo.Models.Car.ErrorResponse)obj).Error,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Error",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelvoVo.Models.Car.ErrorResponse).GetProperty("Error", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(int), types: [], modifiers: null),
            };
            // Error is an int, so it needs no nullability flags and is always written as a number.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<int>(options, info8);
            JsonPropertyInfoValues<string> info9 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelvoVo.Models.Car.ErrorResponse),
                Converter = null,
                Getter = static obj => ((global::PelvoVo.Models.Car.ErrorResponse)obj).Message,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelvoVo.Models.Car.ErrorResponse).GetProperty("Message", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: [], modifiers: null),
            };
            // Message is a string marked non-nullable for get and set, matching IsNullable false
            // on its constructor parameter.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info9);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            
            return properties;
        }
        
        /// <summary>
        /// Direct write path for ErrorResponse: null becomes JSON null, otherwise an object with
        /// Error then Message.
        /// </summary>
        private void ErrorResponseSerializeHandler(Utf8JsonWriter writer, global::PelvoVo.Models.Car.ErrorResponse? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            // For example, an error code of 404 with message "x" writes the number 404 under the
            // Error name and the string "x" under the Message name, in that order.
            writer.WriteNumber(PropName_Error, value.Error);
            writer.WriteString(PropName_Message, value.Message);
            writer.WriteEndObject();
        }
        
        /// <summary>
        /// Constructor parameter table for ErrorResponse; both entries disallow null, and the int
        /// one cannot be null anyway.
        /// </summary>
        private static JsonParameterInfoValues[] ErrorResponseCtorParamInit() => [
            new()
            {
                // Position 0 matches args[0] in the creator lambda, which unboxes it as int;
                // reordering here without changing the lambda breaks reading.
                Name = "Error",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Message",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        ];
        /// <summary>
        /// Lazily exposes HasModelNameResponse metadata through Options, in the same way as the
        /// ErrorResponse property.
        /// </summary>
        public JsonTypeInfo<HasModelNameResponse> HasModelNameResponse
        {
            // Cached in its own backing field after the first lookup; the cast expects Options to
            // return the generic type info for this exact type.
            get => _HasModelNameResponse ?? (_HasModelNameResponse = (JsonTypeInfo<HasModelNameResponse>)Options.GetTypeInfo(typeof(HasModelNameResponse)));
        }
        
        /// <summary>
        /// Builds the HasModelNameResponse contract, which is shaped like ErrorResponse with an int
        /// and a string constructor argument.
        /// </summary>
        private JsonTypeInfo<HasModelNameResponse> Create_HasModelNameResponse(JsonSerializerOptions options)
        {
            // Skips the metadata construction when the runtime-converter check already yielded a
            // type info.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelvoVo.Models.Car.HasModelNameResponse>(options, out JsonTypeInfo<global::PelvoVo.Models.Car.HasModelNameResponse> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::PelvoVo.Models.Car.HasModelNameResponse> objectInfo = new JsonObjectInfoValues<global::PelvoVo.Models.Car.HasModelNameResponse>
                {
                    // Reading goes through the (int, string) constructor. args[0] and args[1]
                    // follow the positions declared in HasModelNameResponseCtorParamInit, and the
                    // property table and write path come from the matching HasModelNameResponse
                    // members.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::PelvoVo.Models.Car.HasModelNameResponse((int)args[0], (string)args[1]),
                    PropertyMetadataInitializer = _ => HasModelNameResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = HasModelNameResponseCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::PelvoVo.Models.Car.HasModelNameResponse).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, [typeof(int), typeof(string)], modifiers: null),
                    SerializeHandler = HasModelNameResponseSerializeHandler
                };
                
                // Builds the object info; like the other models, it leaves number handling to the
                // options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::PelvoVo.Models.Car.HasModelNameResponse>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            
            // Marks this context as the resolver of the returned metadata on both branches before
            // handing it back.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
