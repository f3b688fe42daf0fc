/*
 * Maps alert limits and compressor points onto Modbus holding registers and converts values
 * between engineering units and 16-bit raw register contents. GetLimitRegisterBindings turns each
 * definition's alarm and fault register addresses into 0-based offsets through
 * TryGetRegisterOffset. The conversion methods pick a scaling either by register address or by
 * point encoding. Encoding rounds and clamps into the ushort range, and decoding applies the
 * inverse formula, so a value may not survive a round trip exactly.
 */
using System;
using System.Collections.Generic;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.Services
{
    public sealed class RegisterBindingRegistry
    {
        /// <summary>
        /// Runs lazily as an iterator, so the null check on definitions fires only when enumeration
        /// begins, not at the call. Definitions without Parameters are skipped. Each remaining
        /// definition yields at most two bindings, alarm (flag true) before fault (flag false). A
        /// binding is yielded only when both the register address and its limit are set and the
        /// address lies at or above 40001.
        /// </summary>
        public IEnumerable<LimitRegisterBinding> GetLimitRegisterBindings(IEnumerable<AlertDefinition> definitions)
        {
            ArgumentNullException.ThrowIfNull(definitions);

            foreach (var def in definitions)
            {
                var parameters = def.Parameters;
                if (parameters is null)
                {
                    continue;
                }

                if (parameters.AlarmLimitRegister is { } alarmReg
                    && parameters.AlarmLimit is not null
                    && TryGetRegisterOffset(alarmReg, out var alarmOffset))
                {
                    yield return new LimitRegisterBinding(def, true, alarmReg, alarmOffset);
                }

                if (parameters.FaultLimitRegister is { } faultReg
                    && parameters.FaultLimit is not null
                    && TryGetRegisterOffset(faultReg, out var faultOffset))
                {
                    yield return new LimitRegisterBinding(def, false, faultReg, faultOffset);
                }
            }
        }

        // Modbus holding register numbering starts at 40001 (the first holding register);
        // register offsets are 0-based, so the base address is subtracted.
        private const int ModbusHoldingBaseAddress = 40001;

        /// <summary>
        /// 40001 gives offset 0 and 40226 gives 225, while 30001 gives -10000 and returns false,
        /// with that negative offset still written to the out parameter.
        /// </summary>
        public bool TryGetRegisterOffset(int modbusAddress, out int registerOffset)
        {
            registerOffset = modbusAddress - ModbusHoldingBaseAddress;
            return registerOffset >= 0;
        }

        // PSI → kPa scale factor
        private const double PsiToKPag = 6.89476;
        // Standard atmospheric pressure in PSI — added to gauge readings to get absolute values.
        private const double AtmosphericPsi = 14.696;

        /// <summary>
        /// Takes the alarm or the fault register address according to isAlarmLimit, and fails only
        /// when that address is missing. Unlisted addresses pass the value through unscaled. For
        /// the absolute-pressure cases, 0 psig becomes (0 + 14.696) × 6.89476 × 10 ≈ 1013.25,
        /// stored as 1013.
        /// </summary>
        public bool TryConvertFaultManagerLimitToRegisterRaw(AlertDefinition definition, bool isAlarmLimit, double fmValue, out ushort rawValue)
        {
            var register = isAlarmLimit ? definition.Parameters?.AlarmLimitRegister : definition.Parameters?.FaultLimitRegister;
            if (register is null)
            {
                rawValue = 0;
                return false;
            }

            double transformedValue = register.Value switch
            {
                // Suction pressure thresholds use a dedicated codec.
                40226 or 40244 => TtSuctionPressureLimitCodec.EncodeReadback(fmValue),
                // IntakePressureLimitHighShutdown
                40223 or 40241 => (fmValue + AtmosphericPsi) * PsiToKPag * 10,
                // ×10
                40229 or 40247 => fmValue / 0.1,
                // PSIG→kPaA_x10
                46328 or 46341 or 46345 => (fmValue + AtmosphericPsi) * 6.8948 * 10,
                // ×10
                46321 or 46325 => fmValue / 0.1,
                46348 => fmValue / 0.1,
                46349 => fmValue / 0.1,
                // ×100
                46540 => fmValue * 100,
                46541 => fmValue * 100,
                // ×10
                46578 => fmValue / 0.1,
                46368 or 46369 => fmValue / 0.1,
                42041 or 42042 => fmValue / 0.1,
                _ => fmValue
            };

            // Clamping saturates out-of-range limits, such as gauge values that scale below zero,
            // at 0 or 65535 instead of letting the cast wrap.
            rawValue = (ushort)Math.Clamp(Math.Round(transformedValue), 0, ushort.MaxValue);
            return true;
        }

        /// <summary>
        /// Mirrors the encoder's address list, so a register added to one switch needs the matching
        /// case in the other. Decoding 1013 from an absolute-pressure register gives 1013 / 10 /
        /// 6.89476 − 14.696 ≈ −0.004 psig rather than 0, because the encoder rounded.
        /// </summary>
        public bool TryConvertRegisterRawToFaultManagerLimit(AlertDefinition definition, bool isAlarmLimit, ushort rawValue, out double fmValue)
        {
            var register = isAlarmLimit ? definition.Parameters?.AlarmLimitRegister : definition.Parameters?.FaultLimitRegister;
            if (register is null)
            {
                fmValue = 0;
                return false;
            }

            double transformedValue = register.Value switch
            {
                40226 or 40244 => TtSuctionPressureLimitCodec.DecodeReadback(rawValue),
                40223 or 40241 => rawValue / 10.0 / PsiToKPag - AtmosphericPsi,
                40229 or 40247 => rawValue * 0.1,
                46328 or 46341 or 46345 => rawValue / 10.0 / 6.8948 - AtmosphericPsi,
                46321 or 46325 => rawValue * 0.1,
                46348 => rawValue * 0.1,
                46349 => rawValue * 0.1,
                46540 => rawValue / 100.0,
                46541 => rawValue / 100.0,
                46578 => rawValue * 0.1,
                46368 or 46369 => rawValue * 0.1,
                42041 or 42042 => rawValue * 0.1,
                _ => rawValue,
            };

            fmValue = transformedValue;
            return true;
        }

        /// <summary>
        /// External writes to the two suction-pressure registers are decoded with the codec's write
        /// form rather than its readback form. Every other register goes through the readback
        /// decoder, and so does a missing register, which makes that decoder return false.
        /// </summary>
        public bool TryConvertExternalLimitWriteToFaultManagerLimit(AlertDefinition definition, bool isAlarmLimit, ushort rawValue, out double fmValue)
        {
            var register = isAlarmLimit ? definition.Parameters?.AlarmLimitRegister : definition.Parameters?.FaultLimitRegister;
            if (register is 40226 or 40244)
            {
                fmValue = TtSuctionPressureLimitCodec.DecodeWrite(rawValue);
                return true;
            }

            return TryConvertRegisterRawToFaultManagerLimit(definition, isAlarmLimit, rawValue, out fmValue);
        }

        /// <summary>
        /// Scales by the point's RegisterEncoding and always returns true; an encoding not listed
        /// in the switch stores the value unscaled. For example, 25 °C with the Kelvin encoding
        /// becomes (25 + 273.15) × 10 = 2981.5, which rounds to 2982.
        /// </summary>
        public bool TryConvertPointValueToRegisterRaw(CompressorPointDefinition definition, double pointValue, out ushort rawValue)
        {
            double transformedValue = definition.RegisterEncoding switch
            {
                CompressorPointValueEncoding.Raw => pointValue,
                CompressorPointValueEncoding.ScaledBy10 => pointValue * 10,
                CompressorPointValueEncoding.ScaledBy100 => pointValue * 100,
                CompressorPointValueEncoding.ScaledBy1000 => pointValue * 1000,
                CompressorPointValueEncoding.PressurePsiToKpaAbsoluteTimes10 => (pointValue + AtmosphericPsi) * PsiToKPag * 10,
                CompressorPointValueEncoding.TemperatureCelsiusToKelvinTimes10 => (pointValue + 273.15) * 10,
                CompressorPointValueEncoding.TemperatureCelsiusTimes10 => pointValue * 10,
                _ => pointValue,
            };

            // Math.Round rounds halves to even by default, so 12.25 with ScaledBy10 gives 122.5
            // and is stored as 122.
            rawValue = (ushort)Math.Clamp(Math.Round(transformedValue), 0, ushort.MaxValue);
            return true;
        }

        /// <summary>
        /// Never fails. A raw 2982 under the Kelvin encoding reads back as 298.2 − 273.15 = 25.05
        /// °C.
        /// </summary>
        public bool TryConvertRegisterRawToPointValue(CompressorPointDefinition definition, ushort rawValue, out double pointValue)
        {
            double transformedValue = definition.RegisterEncoding switch
            {
                CompressorPointValueEncoding.Raw => rawValue,
                CompressorPointValueEncoding.ScaledBy10 => rawValue / 10.0,
                CompressorPointValueEncoding.ScaledBy100 => rawValue / 100.0,
                CompressorPointValueEncoding.ScaledBy1000 => rawValue / 1000.0,
                CompressorPointValueEncoding.PressurePsiToKpaAbsoluteTimes10 => rawValue / 10.0 / PsiToKPag - AtmosphericPsi,
                CompressorPointValueEncoding.TemperatureCelsiusToKelvinTimes10 => (rawValue / 10.0 - 273.15),
                CompressorPointValueEncoding.TemperatureCelsiusTimes10 => rawValue / 10.0,
                _ => rawValue,
            };

            pointValue = transformedValue;
            return true;
        }
    }
}
