/*
 * Wraps register reads and writes on a Modbus serial master so that each call returns a
 * ModbusError instead of throwing. Each call is also serialised per device address, numbered in
 * the log and signalled through callbacks. ReadRegister and WriteRegister delegate to
 * ReadRegisters and WriteRegisters. Those take an operation number, lock the address, perform the
 * request and map each kind of failure to an error code. The lock table, the counter and the three
 * callbacks are static and shared across threads. All three callbacks must be assigned before the
 * first call, since they are invoked without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common;
using static Common.Logger;
using Enums;
using Modbus;
using Modbus.Device;
using KL_Firmware.Models;

namespace KL_Firmware.Common
{
    public static class ModbusHelper
    {
        /// <summary>
        /// Gains one lock object for each address ever used; no entry is ever removed.
        /// </summary>
        private static IDictionary<byte, object> _lockDictionary = new Dictionary<byte, object>();
        /// <summary>
        /// Starts at 1 so the first operation is numbered 1.
        /// </summary>
        private static int _operationCounter = 1;

        /// <summary>
        /// Tx fires before a request is sent. Rx fires after a reply or after any failure except a
        /// timeout. Both are raised with a null sender.
        /// </summary>
        public static EventHandler<EventArgs> RxCallback;
        public static EventHandler<EventArgs> TxCallback;
        /// <summary>
        /// Raised on every failure, even when suppressErrors is set, with the address boxed as the
        /// sender.
        /// </summary>
        public static EventHandler<ModbusErrorEventArgs> ErrorCallback;

        private static void Rx()
        {
            RxCallback.Invoke(null, new EventArgs());
        }

        private static void Tx()
        {
            TxCallback.Invoke(null, new EventArgs());
        }

        /// <summary>
        /// Gives one lock object per device address, so operations on the same address are
        /// serialised. The dictionary itself is locked, so concurrent first calls for new
        /// addresses get the same object.
        /// </summary>
        public static object GetModbusLock(byte klAddress)
        {
            lock (_lockDictionary)
            {
                if (!_lockDictionary.ContainsKey(klAddress))
                {
                    _lockDictionary[klAddress] = new object();
                }

                return _lockDictionary[klAddress];
            }
        }

        public static ModbusError WriteRegisters(this IModbusSerialMaster mb, byte kl, ushort startAddress,
            ushort[] values)
        {
            // Numbers each operation so its request and result log lines can be matched.
            var operationCounter = OperationCounter;

            // The lock is held across the blocking bus call, so a second call for the same address
            // waits until this one completes or fails.
            lock (GetModbusLock(kl))
            {
                try
                {
                    MainLogger.Verbose($"[ЗАПИСЬ][#{operationCounter}][КЛ{kl}] {values.Length * 2} Байт начиная с адреса {startAddress}: {Bytes.UshortToString(values)}");

                    // Here the request is logged before Tx fires, whereas ReadRegisters fires Tx
                    // first.
                    Tx();
                    
                    mb.WriteMultipleRegisters(kl, startAddress, values);
                    
                    MainLogger.Verbose($"[ЗАПИСЬ][#{operationCounter}] Успешно");
                    
                    Rx();

                    return ModbusError.None;
                }
                catch (TimeoutException ex)
                {
                    // Timeouts raise no Rx, unlike every other failure path.
                    ErrorCallback.Invoke(kl, new ModbusErrorEventArgs(ModbusError.TimeOut, kl));

                    MainLogger.Error(
                        $"[ЗАПИСЬ][#{operationCounter}] Таймаут записи значения [{Bytes.UshortToString(values)}] начиная с адреса {startAddress} для кл {kl}: {ex.Message}");
                    MainLogger.Error(ex.StackTrace);

                    return ModbusError.TimeOut;
                }
                catch (System.IO.IOException ex) when (ex.Message.Contains("Checksum"))
                {
                    // Only an IOException whose message contains "Checksum" counts as a CRC error;
                    // any other IOException reaches the last catch and becomes Other.
                    Rx();
                    ErrorCallback.Invoke(kl, new ModbusErrorEventArgs(ModbusError.CrcError, kl));
                    
                    MainLogger.Error(
                        $"[ЗАПИСЬ][#{operationCounter}] Ошибка чексуммы записи значения [{Bytes.UshortToString(values)}] начиная с адреса {startAddress} для кл {kl}: {ex.Message}");
                    MainLogger.Error(ex.StackTrace);

                    return ModbusError.CrcError;
                }
                catch (SlaveException ex)
                {
                    Rx();
                    
                    // The device's exception code is cast directly to ModbusError, so the returned
                    // value is whatever code the device sent, whether or not the enum names it.
                    var error = (ModbusError) ex.SlaveExceptionCode;
                    
                    ErrorCallback.Invoke(kl, new ModbusErrorEventArgs(error, kl));

                    MainLogger.Error(
                        $"[ЗАПИСЬ][#{operationCounter}] Ошибка устройства с кодом {ex.SlaveExceptionCode} ({error}) при записи значения [{Bytes.UshortToString(values)}] начиная с адреса {startAddress} для кл {kl}: {ex.Message}");
                    MainLogger.Error(ex.StackTrace);

                    return error;
                }
                catch (Exception ex)
                {
                    Rx();
                    ErrorCallback.Invoke(kl, new ModbusErrorEventArgs(ModbusError.Other, kl));
                    
                    MainLogger.Error(
                        $"[ЗАПИСЬ][#{operationCounter}] Неизвестная ошибка записи значения [{Bytes.UshortToString(values)}] начиная с адреса {startAddress} для кл {kl}: {ex.Message}");
                    MainLogger.Error(ex.StackTrace);

                    return ModbusError.Other;
                }
            }
        }

        /// <summary>
        /// On every error the returned array is null, so callers must check the error before
        /// indexing. suppressErrors only silences the log lines; the error callback still fires.
        /// </summary>
        public static (ushort[], ModbusError) ReadRegisters(this IModbusSerialMaster mb, byte kl, ushort startAddress,
            ushort length, bool suppressErrors = false)
        {
            var operationCounter = OperationCounter;

            lock (GetModbusLock(kl))
            {
                try
                {
                    Tx();

                    MainLogger.Verbose($"[ЧТЕНИЕ][#{operationCounter}][КЛ{kl}] {length} Байт начиная с адреса {startAddress}");
                    
                    // length counts 16-bit registers; the error messages report it as length * 2
                    // bytes.
                    var result = mb.ReadHoldingRegisters(kl, startAddress, length);
                    
                    MainLogger.Verbose($"[ЧТЕНИЕ][#{operationCounter}]Получено: {Bytes.UshortToString(result)}");

                    Rx();

                    return (result, ModbusError.None);
                }
                catch (TimeoutException ex)
                {
                    ErrorCallback.Invoke(kl, new ModbusErrorEventArgs(ModbusError.TimeOut, kl));
                    
                    if (!suppressErrors)
                    {
                        MainLogger.Error(
                            $"[ЧТЕНИЕ][#{operationCounter}] Таймаут чтения {length * 2} байт с адреса {startAddress} для кл {kl}: {ex.Message}");
                    }

                    if (!suppressErrors)
                    {
                        MainLogger.Error(ex.StackTrace);
                    }

                    return (null, ModbusError.TimeOut);
                }
                catch (System.IO.IOException ex) when (ex.Message.Contains("Checksum"))
                {
                    Rx();
                    ErrorCallback.Invoke(kl, new ModbusErrorEventArgs(ModbusError.CrcError, kl));
                    
                    if (!suppressErrors)
                    {
                        MainLogger.Error(
                            $"[ЧТЕНИЕ][#{operationCounter}] Ошибка чексуммы чтения {length * 2} байт с адреса {startAddress} для кл {kl}: {ex.Message}");
                    }

                    if (!suppressErrors)
                    {
                        MainLogger.Error(ex.StackTrace);
                    }

                    return (null, ModbusError.CrcError);
                }
                catch (SlaveException ex)
                {
                    Rx();
                    
                    var error = (ModbusError) ex.SlaveExceptionCode;
                    
                    ErrorCallback.Invoke(kl, new ModbusErrorEventArgs(error, kl));
                    
                    if (!suppressErrors)
                    {
                        MainLogger.Error(
                            $"[ЧТЕНИЕ][#{operationCounter}] Ошибка устройства с кодом {ex.SlaveExceptionCode} ({error}) при чтении {length * 2} байт с адреса {startAddress} для кл {kl}: {ex.Message}");
                    }

                    if (!suppressErrors)
                    {
                        MainLogger.Error(ex.StackTrace);
                    }

                    return (null, error);
                }
                catch (Exception ex)
                {
                    Rx();
                    
                    ErrorCallback.Invoke(kl, new ModbusErrorEventArgs(ModbusError.Other, kl));
                    
                    if (!suppressErrors)
                    {
                        MainLogger.Error(
                            $"[ЧТЕНИЕ][#{operationCounter}] Неизвестная ошибка чтения {length * 2} байт с адреса {startAddress} для кл {kl}: {ex.Message}");
                    }

                    if (!suppressErrors)
                    {
                        MainLogger.Error(ex.StackTrace);
                    }

                    return (null, ModbusError.Other);
                }
            }
        }

        /// <summary>
        /// A failed read returns 0 together with the error, so 0 alone does not mean the register
        /// holds zero. A reply longer than one register throws InvalidDataException instead of
        /// returning an error.
        /// </summary>
        public static (ushort, ModbusError) ReadRegister(this IModbusSerialMaster mb, byte kl, ushort address)
        {
            var (result, error) = mb.ReadRegisters(kl, address, 1);
            
            if (error != ModbusError.None)
            {
                return (0, error);
            }
            
            if (result.Length > 1)
            {
                throw new System.IO.InvalidDataException($"Ошибка чтения: при чтении адреса {address} возвращается более двух байт");
            }

            return (result.First(), ModbusError.None);
        }
        
        public static ModbusError WriteRegister(this IModbusSerialMaster mb, byte kl, ushort address, ushort value)
        {
            // Sent as a one-element multiple-register write, so it shares the locking, callbacks
            // and error mapping of WriteRegisters.
            return mb.WriteRegisters(kl, address, new [] {value});
        }

        /// <summary>
        /// Each read advances the shared counter atomically and yields the value from before the
        /// increment, so concurrent calls get distinct numbers. The number is taken before the
        /// lock, so numbers follow call order rather than bus order.
        /// </summary>
        private static int OperationCounter
        {
            get => Interlocked.Increment(ref _operationCounter) - 1;
        }
    }
}
