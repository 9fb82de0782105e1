/*
 * Compiles non-device operation declarations, selected by typeName, into IOperation objects.
 * Declarations under an assign's convert key are handled by the converter compiler passed to the
 * constructor; the static Instance uses the shared JsonConverterCompiler. The factories read their
 * string fields with the null-forgiving operator, so a missing required field throws
 * NullReferenceException at compile time. Where an output field is read, a missing one falls back
 * to "return".
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Properties.NonDeviceOperations;
using Fenlario.NET.Sdk.Utilities;

#nullable enable

namespace Fenlario.NET.Sdk.Properties.Compiler
{
    internal class NonDeviceOperationCompiler : SwitchCompiler<IOperation>
    {
        static ICompiler<IOperation>? lazyInstance;
        public NonDeviceOperationCompiler(ICompiler<Func<JsonNode, JsonNode>> converterCompiler) : base(new Dictionary<string, Func<JsonNode, IOperation>>
        {
            { "assign", declNode => CreateAssign(declNode, converterCompiler) },
            { "bitmaskInsert", CreateBitmaskInsert },
            { "wait", declNode => new Wait(declNode["timeMs"]!.GetValue<uint>()) },
            { "equals", declNode => CreatePredicate(declNode) },
            { "notEquals", declNode => CreatePredicate(declNode) },
            { "assignIf", declNode => CreateAssignIf(declNode) },
            { "intToString", CreateIntToStringOperation },
            { "stringToInt", CreateStringToIntOperation } 
        })
        {
        }

        private static StringToIntOperation CreateStringToIntOperation(JsonNode node)
        {
            string input = node["input"]!.GetValue<string>();
            var output = node["output"]?.GetValue<string>() ?? "return";
            return new StringToIntOperation(input, output, node);
        }

        private static IntToStringOperation CreateIntToStringOperation(JsonNode node)
        {
            string input = node["input"]!.GetValue<string>();
            var output = node["output"]?.GetValue<string>() ?? "return";
            return new IntToStringOperation(input, output, node);
        }

        private static AssignIfOperation CreateAssignIf(JsonNode declNode)
        {
            // assignIf needs condition, then and else as strings; only output may be omitted.
            var condition = declNode["condition"]!.GetValue<string>();
            var then = declNode["then"]!.GetValue<string>();
            var @else = declNode["else"]!.GetValue<string>();
            var output = declNode["output"]?.GetValue<string>() ?? "return";

            return new AssignIfOperation(condition, then, @else, output, declNode);
        }

        private static IOperation CreatePredicate(JsonNode declNode)
        {
            // Both equals and notEquals arrive here, so typeName chooses the wrapper around one
            // shared EqualityComparer built from operand1 and operand2. The default arm is reached
            // only by a direct call with another typeName.
            var type = declNode["typeName"]!.GetValue<string>();
            var operand1 = declNode["operand1"]!.GetValue<string>();
            var operand2 = declNode["operand2"]!.GetValue<string>();
            string output = declNode["output"]?.GetValue<string>() ?? "return";

            var comparer = new EqualityComparer(operand1, operand2, declNode);
            return type switch
            {
                "equals" => new EqualsOperation(comparer, output),
                "notEquals" => new NotEqualsOperation(comparer, output),
                _ => throw new ArgumentException("Unknown operation type: " + type)
            };
        }

        private static Assign CreateAssign(JsonNode declNode, ICompiler<Func<JsonNode, JsonNode>> jsonConverterCompiler)
        {
            var declarationObject = declNode.AsObject();

            var converter =
                declarationObject.MapEntryOrDefault("convert", node => jsonConverterCompiler.Compile(node));

            var from = declNode["from"]!.GetValue<string>();
            var to = declNode["to"]!.GetValue<string>();

            return new Assign(from, to, converter);
        }

        private static IOperation CreateBitmaskInsert(JsonNode declNode)
        {
            // bitCount and offset become bitLength and bitOffset. value, into and target are names
            // passed through as strings.
            return new BitmaskInsert(value: declNode["value"]!.GetValue<string>(),
                into: declNode["into"]!.GetValue<string>(),
                target: declNode["target"]!.GetValue<string>(),
                bitLength: declNode["bitCount"].AsInt(declNode),
                bitOffset: declNode["offset"].AsInt(declNode),
                declNode);
        }

        /// <summary>
        /// Created on first access and then reused, sharing JsonConverterCompiler.Instance.
        /// </summary>
        public static ICompiler<IOperation> Instance => lazyInstance ??= new NonDeviceOperationCompiler(JsonConverterCompiler.Instance);
    }
}
