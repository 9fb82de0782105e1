/*
 * Writes a bit field into an integer: it takes the value of `into`, clears bitCount bits starting
 * at offset, puts the low bits of `value` there and stores the result under target.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.Properties.NonDeviceOperations;

internal class BitmaskInsert : IOperation
{
    private readonly int clearBitMask;
    private readonly int trimBitMask;
    private readonly int offset;
    private readonly string value;
    private readonly string into;
    private readonly string target;
    private JsonNode? jsonSrc;

    public BitmaskInsert(string value, string into, string target, int bitCount, int offset, JsonNode? jsonSrc)
    {
        this.value = value;
        this.into = into;
        this.target = target;
        this.offset = offset;
        this.jsonSrc = jsonSrc;
        // Example: bitCount 3, offset 4 gives bitMask 0b111, clearBitMask ~0x70 and trimBitMask
        // 0x70.
        int bitMask = (1 << bitCount) - 1;
        clearBitMask = ~(bitMask << offset);
        trimBitMask = ~clearBitMask;
    }

    private int ApplyBitMask(int into, int value)
    {
        int intoClearedBits = into & clearBitMask;
        // Bits of value above bitCount are cut off. With the masks above, into 0xFF and value
        // 0b1010 give 0x8F | 0x20 = 0xAF.
        int valueShifted = (value << offset) & trimBitMask;
        return intoClearedBits | valueShifted;
    }

    public IObservable<Context> Perform(Context ctx, IDevice device)
    {
        ctx[target] = ApplyBitMask(ctx[into].AsInt(jsonSrc), ctx[value].AsInt(jsonSrc));
        return Observable.Return(ctx);
    }

    public IEnumerable<IOperation> Flatten()
    {
        return new[] { this };
    }
}
