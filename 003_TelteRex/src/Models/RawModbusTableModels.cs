/*
 * Mutable configuration objects with settable properties and starting defaults. A register binding
 * locates a raw value by device id, address, table, value type, byte and word order, and marks
 * whether writes are allowed. A codec configuration holds a kind, scale, offset, precision and
 * unit id.
 */
using PidLab.Core;

namespace TelteRex.Models;

public sealed class RawRegisterBinding
{
    public string StableDeviceId
    {
        get;
        set;
    } = string.Empty;

    /// <summary>
    /// Starts at 40001; the enum properties below start at their zero value.
    /// </summary>
    public int Address
    {
        get;
        set;
    } = 40001;

    public RawModbusTable Table
    {
        get;
        set;
    }

    public RawRegisterValueType ValueType
    {
        get;
        set;
    }

    public RawByteOrder ByteOrder
    {
        get;
        set;
    }

    public RawWordOrder WordOrder
    {
        get;
        set;
    }

    public bool AllowWrite
    {
        get;
        set;
    }
}

public sealed class RawCodecConfiguration
{
    public RawCodecKind Kind
    {
        get;
        set;
    }

    /// <summary>
    /// Defaults are a scale of 1.0 and an offset of 0.
    /// </summary>
    public double Scale
    {
        get;
        set;
    } = 1.0;

    public double Offset
    {
        get;
        set;
    }

    public double Precision
    {
        get;
        set;
    } = 0.01;

    public string UnitId
    {
        get;
        set;
    } = "unitless";
}
