/*
 * Builds HID operations from JSON declarations: the base switch compiler picks a factory by the
 * "typeName" field, and the one registered name, "hidInputReport", yields a HidEventOperation. The
 * factory pairs the single usage id with each listed usage page, compiles the optional "convert"
 * node into a byte converter, and reads the destination variable name, which defaults to "return".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Comm.Hid;
using Fenlario.NET.Sdk.Properties.Compiler;
using Fenlario.NET.Sdk.Properties.Converters;
using Fenlario.NET.Sdk.Utilities;

namespace Fenlario.NET.Sdk.Properties.Hid;

internal class HidOperationCompiler : SwitchCompiler<IOperation>
{
    private static ICompiler<IOperation>? lazyInstance;

    public HidOperationCompiler(ICompiler<IByteConverter> converterCompiler) : base(
        new Dictionary<string, Func<JsonNode, IOperation>>
        {
            {
                "hidInputReport", json => CreateHidInputReport(
                    (JsonObject)json,
                    converterCompiler
                )
            }
        },
        "typeName"
    )
    {
    }

    public static IOperation CreateHidInputReport(JsonObject json, ICompiler<IByteConverter> converterCompiler)
    {
        // Example: usage 5 with usagePages [1, 12] gives Usage.Get(1, 5) and Usage.Get(12, 5).
        var usage = json["usage"].AsInt(json);
        Usage[] usages = json["usagePages"]!.AsArray()
            .Select(page => Usage.Get(page.AsInt(json), usage))
            .ToArray();
        // Without a "convert" entry an EmptyByteConverter is used.
        IByteConverter convert = json.MapEntryOrDefault(
            "convert",
            conv => converterCompiler.Compile(conv!),
            (IByteConverter)new EmptyByteConverter()
        );
        var dst = json.GetValueOrDefault("variableName", "return")!.GetValue<string>();
        return new HidEventOperation(usages, convert, dst);
    }

    /// <summary>
    /// Built on first access with the default byte-converter compiler and reused afterwards.
    /// </summary>
    public static ICompiler<IOperation> Instance => lazyInstance ?? (lazyInstance = new HidOperationCompiler(
        ByteConverterCompiler.Instance));
}
