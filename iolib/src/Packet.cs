/*
 * Defines the command and result codes of the device protocol and the packet that carries them: an
 * 8-byte header followed by an optional data block. GetBytes serializes a packet for sending.
 * FillHead parses a received header so the reader knows how many data bytes follow. FromBytes
 * parses a whole packet from one buffer.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace iolib
{
    public class Packet
    {
        /// <summary>
        /// The device-specific groups below reuse these numbers. For example, 14 is both
        /// CMD_URMIUMPING and CMD_PLAZMA_STATUS, so a code's meaning depends on the device
        /// receiving it.
        /// </summary>
        public const byte CMD_ECHO = 0;                     // Эхо
        public const byte CMD_UPDATE = 1;                   // Загрузчик
        public const byte CMD_VERSION = 2;                  // Версия прошивки
        public const byte CMD_SERIAL = 3;                   // Серийный номер
        public const byte CMD_INITCODES = 4;                // Установить секретный ключ
        public const byte CMD_MEMORY_CLEAN = 5;             // Очистка памяти
        public const byte CMD_RESTART = 6;                  // Перезагрузка
        public const byte CMD_STATUS = 7;                   // Статус
        public const byte CMD_ACTIVATE = 8;                 // Активация
        public const byte CMD_BLOCK = 9;                    // Блокировка
        public const byte CMD_ACTIVEINFO = 10;              // Коды активации
        public const byte CMD_SETDATETIME = 11;             // Установка времени
        public const byte CMD_GETDATETIME = 12;             // Получение времени
        public const byte CMD_URMIUMTOGGLE = 13;            // Включение/Отключение наработки
        public const byte CMD_URMIUMPING = 14;              // Измерение наработки
        public const byte CMD_ACTIVELIMITS = 15;            // Ограничения активации
        public const byte CMD_GETSENSORDATA = 16;           // Данные сенсора
        public const byte CMD_GETSENSORVERSION = 17;        // Версия сенсора
        public const byte CMD_ALLINFORM = 18;               // Информация обо всём
        public const byte CMD_FREQTOGGLE = 19;              // Запустить/Остановить частоту
        public const byte CMD_SETAESKEY = 20;               // Установить ключ шифрования
        public const byte CMD_TESTINFO = 21;                // Информация об испытаниях

        public const byte CMD_PLAZMA_STATUS = 14;           // Статус плазмотрона
        public const byte CMD_PLAZMA_ACTIVEINFO = 18;       // Информация об активации плазмотрона
        public const byte CMD_PLAZMA_ACTIVATE = 17;         // Активация плазмотрона
        public const byte CMD_PLAZMA_BLOCK = 21;            // Блокировка плазмотрона
        public const byte CMD_PLAZMA_GETDATETIME = 20;      // Получить время плазмотрона
        public const byte CMD_PLAZMA_SETDATETIME = 19;      // Установить время плазмотрона
        public const byte CMD_PLAZMA_MEMORY_CLEAN = 23;     // Очистка памяти плазмотрона
        public const byte CMD_PLAZMA_SETSERIAL = 4;         // Установка серийного номера плазмотрона
        public const byte CMD_PLAZMA_RESTART = 8;           // Перезапуск плазмотрона
        public const byte CMD_PLAZMA_ADDTASK = 24;          // Добавить заметку
        public const byte CMD_PLAZMA_CLEARTASK = 25;        // Удалить все заметки
        public const byte CMD_PLAZMA_TOGGLETASK = 26;       // Включить/Выключить заметки
        public const byte CMD_PLAZMA_INITCODES = 10;        // Установка коодов активации

        /// <summary>
        /// PersonalBinaryDevice.InitCodes sends the serial with CMD_INITCODES, which has the same
        /// value 4 as CMD_PERSONAL_SET_SERIAL.
        /// </summary>
        public const byte CMD_PERSONAL_SET_SERIAL = 4;
        public const byte CMD_PERSONAL_READ_FLASH = 5;
        public const byte CMD_PERSONAL_WRITE_FLASH = 6;
        public const byte CMD_PERSONAL_MEMORY_CLEAN = 7;
        public const byte CMD_PERSONAL_RESTART = 8;
        public const byte CMD_PERSONAL_TEST = 9;
        public const byte CMD_PERSONAL_SET_ACTIVATE_CODE = 10;
        public const byte CMD_PERSONAL_GET_DUMP_INFO = 15;
        public const byte CMD_PERSONAL_CHECK_DUMP_CRC = 16;

        public const byte CMD_ULTRASOUND_TOGGLEWORK = 8;    // Запустить/Остановить работу

        /// <summary>
        /// Carried in header byte 6. Callers treat anything other than ERR_OK as failure.
        /// </summary>
        public const byte ERR_OK = 0;                       // Нет ошибки
        public const byte ERR_TIMEOUT = 1;                  // Таймаут
        public const byte ERR_RECEIVE = 2;                  // Команда не получена
        public const byte ERR_CRC = 3;                      // Ошибка контрольной суммы
        public const byte ERR_ARGS = 4;                     // Неверный параметр
        public const byte ERR_BLOCK = 5;                    // Операция недопустима в заблокированном состоянии
        public const byte ERR_MEM_WR = 6;                   // Ошибка записи памяти
        public const byte ERR_INIT = 7;                     // Команда недопустима в неинициализированном состоянии
        public const byte ERR_ACT = 8;                      // Операция недопустима в активированном состоянии
        public const byte ERR_LOCK = 9;
        public const byte ERR_NOT_CMD = 0xF0;               // Неизвестная команда
        public const byte ERR_UNKNOWN = 0xFF;               // Неизвестная ошибка

        /// <summary>
        /// Header layout: bytes 0-1 Size, 2 Version, 3 Command, 4-5 DataBlockCrc, 6 ResultCode, 7
        /// encryption flag.
        /// </summary>
        public const int HeadSize = 8;

        /// <summary>
        /// Size keeps the plain data length even after SendCommand replaces DataBlock with its
        /// encrypted form.
        /// </summary>
        public ushort Size;
        public byte Version;
        public byte Command;
        public ushort DataBlockCrc;
        public byte ResultCode;
        public bool IsEncrypted;
        public byte[] DataBlock;

        /// <summary>
        /// New packets carry version 11 and ERR_OK unless the caller sets other values.
        /// </summary>
        public Packet()
        {
            Version = 11;
            ResultCode = ERR_OK;
            IsEncrypted = false;
        }

        /// <summary>
        /// The buffer length follows DataBlock.Length while the header carries Size, so after
        /// encryption the two can differ. The 16-bit fields use BitConverter's host byte order.
        /// With no data, the result is the 8-byte header alone.
        /// </summary>
        public byte[] GetBytes()
        {
            byte[] result = new byte[HeadSize + (DataBlock != null ? DataBlock.Length : 0)];

            byte[] sizeData = BitConverter.GetBytes(Size);
            byte[] crcData = BitConverter.GetBytes(DataBlockCrc);
            sizeData.CopyTo(result, 0);
            result[2] = Version;
            result[3] = Command;
            crcData.CopyTo(result, 4);
            result[6] = ResultCode;
            result[7] = (byte)(IsEncrypted ? 1 : 0);
            if (DataBlock != null)
                DataBlock.CopyTo(result, HeadSize);

            return result;
        }

        /// <summary>
        /// Inverse of the header part of GetBytes. The buffer needs at least 8 bytes, and DataBlock
        /// is left for the caller to read using Size.
        /// </summary>
        public void FillHead(byte[] buffer)
        {
            Size = BitConverter.ToUInt16(buffer, 0);
            Version = buffer[2];
            Command = buffer[3];
            DataBlockCrc = BitConverter.ToUInt16(buffer, 4);
            ResultCode = buffer[6];
            IsEncrypted = buffer[7] != 0;
        }

        /// <summary>
        /// Reads the header at offset, then copies the Size data bytes that follow it. The CRC from
        /// the header is replaced by the 16-bit sum of the data bytes, so 0x10 and 0x20 give 0x30.
        /// The data is not decrypted even when the flag is set.
        /// </summary>
        public static Packet FromBytes(byte[] buffer, int offset, int count)
        {
            Packet result = new Packet()
            {
                Size = BitConverter.ToUInt16(buffer, offset),
                DataBlockCrc = BitConverter.ToUInt16(buffer, offset + 4),
                Version = buffer[offset + 2],
                Command = buffer[offset + 3],
                ResultCode = buffer[offset + 6],
                IsEncrypted = buffer[offset + 7] != 0
            };

            result.DataBlockCrc = 0;
            result.DataBlock = new byte[result.Size];
            for (int i = 0; i < result.Size; i++)
            {
                result.DataBlock[i] = buffer[offset + HeadSize + i];
                result.DataBlockCrc += buffer[offset + HeadSize + i];
            }
            return result;
        }
    }
}
