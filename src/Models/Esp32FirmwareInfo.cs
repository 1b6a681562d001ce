/*
 * Carries the settings for flashing firmware to an ESP32: serial and flash parameters, burn and
 * erase flags, a version, a sync path, and Detail entries that each pair a flash address with a
 * download path.
 */
using System;
using Newtonsoft.Json;

namespace LanmeDex.SuperbotMini.BiSaiBan.Models
{
    class Esp32FirmwareInfo
    {

        string baudrate;
        /// <summary>
        /// Each entry pairs one image's download path with its Address.
        /// </summary>
        Detail[] details;
        string deviceidFilter;
        string flashFrequency;
        string flashMode;
        string flashSize;
        bool isBurn;
        bool isEraseFlash;
        /// <summary>
        /// Stored as byte, so the limit ranges from 0 to 255 and larger values cannot be held.
        /// </summary>
        byte maxBurningLimit;
        string syncPath;
        string version;

        /// <summary>
        /// Baudrate and the flash settings are strings, so any numeric parsing happens where they
        /// are used.
        /// </summary>
        public string Baudrate { set => baudrate = value; get => baudrate; }
        public Detail[] Details { set => details = value; get => details; }
        public string DeviceidFilter   { set => deviceidFilter = value; get => deviceidFilter; }
        public string FlashFrequency   { set => flashFrequency = value; get => flashFrequency; }
        public string FlashMode   { set => flashMode = value; get => flashMode; }
        public string FlashSize   { set => flashSize = value; get => flashSize; }
        public bool IsBurn   { set => isBurn = value; get => isBurn; }
        public bool IsEraseFlash   { set => isEraseFlash = value; get => isEraseFlash; }
        public byte MaxBurningLimit   { set => maxBurningLimit = value; get => maxBurningLimit; }
        public string SyncPath   { set => syncPath = value; get => syncPath; }
        public string Version   { set => version = value; get => version; }

        public class Detail
        {
            /// <summary>
            /// Signed int, so addresses above int.MaxValue cannot be represented.
            /// </summary>
            int address;
            string downloadPath;

            public int Address { set => address = value; get => address; }
            public string DownloadPath   { set => downloadPath = value; get => downloadPath; }
        }
    }

}
