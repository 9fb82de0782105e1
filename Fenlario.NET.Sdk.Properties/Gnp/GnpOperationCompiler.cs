/*
 * Turns JSON operation definitions into GNP operations, choosing the kind by the typeName field.
 * Every creator resolves the subcommand from the command and subcommand fields and reads an
 * optional address. It compiles the optional convert entry through the injected converter
 * compiler, falling back to EmptyByteConverter. It reads variableName, which defaults to "return".
 * That name is the output variable for reads and events and the input variable for writes and sent
 * events.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.Logging;
using Fenlario.NET.Sdk.Properties.Compiler;
using Fenlario.NET.Sdk.Properties.Converters;
using Fenlario.NET.Sdk.GnProtocol;
using Fenlario.NET.Sdk.Utilities;
using static System.Array;

namespace Fenlario.NET.Sdk.Properties.Gnp {
    internal class GnpOperationCompiler : ICompiler<IOperation> {
        private const string OperatorProperty = "typeName";
        private readonly ICompiler<IByteConverter> converterCompiler;

        /// <summary>
        /// Only the constructor that takes an IApiLogger sets this field. The other constructor
        /// leaves it null.
        /// </summary>
        readonly IApiLogger? logger;

        public GnpOperationCompiler(IApiLogger logger)
            : this(ByteConverterCompiler.Instance) {
            this.logger = logger;
        }

        public GnpOperationCompiler(ICompiler<IByteConverter> converterCompiler) {
            this.converterCompiler = converterCompiler;
        }

        /// <summary>
        /// An unrecognised typeName returns null. A missing typeName fails, because the null entry
        /// is dereferenced.
        /// </summary>
        public IOperation? Compile(JsonNode json) {
            var type = json.AsObject()[OperatorProperty]!.GetValue<string>();
            return type switch {
                "gnpRead" => CreateRead(json.AsObject(), converterCompiler),
                "gnpWrite" => CreateWrite(json.AsObject(), converterCompiler),
                "gnpEvent" => CreateEvent(json.AsObject(), converterCompiler),
                "gnpSendEvent" => CreateSendEvent(json.AsObject(), converterCompiler),
                _ => null
            };
        }

        public static IOperation CreateRead(JsonObject json, ICompiler<IByteConverter> converterCompiler) {
            var subcommand = ReadSubcommand(json);
            var gnpOperation = new GnpRead(subcommand, json.GetValueOrDefault("address")?.ToGnpAddress(),
                json.MapEntryOrDefault("convert", conv => converterCompiler.Compile(conv), new EmptyByteConverter()),
                json.GetValueOrDefault("variableName", "return")!.GetValue<string>(),
                srcJson: json);

            // The requestConvert object supplies the context variable to send as request
            // parameters and the converter that encodes it. That object is also kept as the source
            // JSON for errors.
            if (json.ContainsKey("requestConvert")) {
                var requestConvertValue = json["requestConvert"]!;
                gnpOperation.RequestConvert = new RequestConvert(
                    requestConvertValue["inputName"]!.GetValue<string>(),
                    converterCompiler.Compile(requestConvertValue["convert"]),
                    requestConvertValue);
            }

            return gnpOperation;
        }

        public static IOperation CreateWrite(JsonObject json, ICompiler<IByteConverter> converterCompiler) {
            var subcommand = ReadSubcommand(json);
            return new GnpWrite(subcommand, json.GetValueOrDefault("address")?.ToGnpAddress(),
                json.MapEntryOrDefault("convert", conv => converterCompiler.Compile(conv), new EmptyByteConverter()),
                json.GetValueOrDefault("variableName", "return")!.GetValue<string>(),
                srcJson: json);
        }

        /// <summary>
        /// This is an instance method because it passes the logger to GnpEvent. firstOnly defaults
        /// to false. knownBadPayloadConverts is compiled as an array of converters and defaults to
        /// an empty one.
        /// </summary>
        GnpEvent CreateEvent(JsonObject json, ICompiler<IByteConverter> converterCompiler) {
            var subcommand = Command.Get((byte)json["command"]!).GetSubcommand((byte)json["subcommand"]!);
            return new GnpEvent(logger!, subcommand, json.GetValueOrDefault("address")?.ToGnpAddress(),
                json.GetValueOrDefault("firstOnly", false)!.GetValue<bool>(),
                json.MapEntryOrDefault("convert", conv => converterCompiler.Compile(conv), new EmptyByteConverter()),
                json.GetValueOrDefault("variableName", "return")!.GetValue<string>(),
                json.MapEntryOrDefault("knownBadPayloadConverts",
                    converts => converterCompiler.CompileRange(converts.AsArray()).ToArray(),
                    Empty<IByteConverter>()), json);
        }

        public static IOperation CreateSendEvent(JsonObject json, ICompiler<IByteConverter> converterCompiler) {
            var subcommand = ReadSubcommand(json);
            return new GnpSendEvent(subcommand, json.GetValueOrDefault("address")?.ToGnpAddress(),
                json.MapEntryOrDefault("convert", conv => converterCompiler.Compile(conv), new EmptyByteConverter()),
                json.GetValueOrDefault("variableName", "return")!.GetValue<string>(),
                srcJson: json);
        }

        static Subcommand ReadSubcommand(JsonObject json) {
            // Both ids are read as integers and narrowed to bytes before the subcommand is looked
            // up.
            return Command.Get((byte)json["command"]!.GetValue<int>()).GetSubcommand((byte)json["subcommand"]!.GetValue<int>());
        }
    }
}
