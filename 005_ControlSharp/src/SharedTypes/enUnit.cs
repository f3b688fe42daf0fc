/*
 * Lists the engineering units a point can carry; CPID uses percent, second and none.
 */
using System;

namespace SharedTypes;

/// <summary>
/// No member has an explicit value, so inserting one shifts the numbers of every later member.
/// </summary>
[Serializable]
public enum enUnit
{
    fahrenheit,
    celsius,
    amperes,
    kilowatt,
    kilowatt_refrig,
    bar,
    btu,
    tonR,
    psia,
    psig,
    kpag,
    kpa,
    cop,
    kw_per_ton,
    hertz,
    kilo_hertz,
    rpm,
    percent,
    number,
    step,
    liters_per_second,
    gallon_per_minute_us,
    volts,
    kg_per_second,
    pound_per_second,
    kg_per_cubic_meter,
    lb_per_cubic_foot,
    kJ_per_kg,
    btu_per_lb,
    none,
    millisecond,
    second,
    minute,
    hour,
    day,
    week,
    month,
    year,
    boolean,
    psid,
    kpad,
    fahrenheit_Td,
    Celsius_Td,
    coefficient,
    kJ_per_kilogram_per_kelvin,
}
