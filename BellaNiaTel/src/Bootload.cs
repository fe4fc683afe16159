/*
 * Drives a device bootloader over a serial link with extended bus messages: it reads the device
 * signature to choose a bootloader description from an XML list, then reads or writes firmware and
 * EEPROM in fixed-size blocks addressed by a 16-bit block number. The public read and write
 * methods can first reset the device through the view model's bus, then read the signature, then
 * call the shared block read and write helpers. Those helpers configure the comms object, send one
 * message per block and report progress to the boot-load view model. Writes are checked by reading
 * the same blocks back and comparing them byte by byte. CurrentBootloader is shared state that
 * signature reads replace, and methods that find its PartNumber is 0 do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BannerBootloadLib;
using CommsLibNetX;
using System.ComponentModel;


namespace BellaNiaTel
{
    public class Bootload: INotifyPropertyChanged
    {
        #region Class Member Variables
        private int _maxReg; //Maximum registers to be read or written in a single operation
        /// <summary>
        /// Set to 0 in the constructor and not changed in this class, so the sleeps after
        /// ResetDevice add no delay.
        /// </summary>
        private int _sleepTimeAfterReset; //Time to delay after issuing a reset command
        /// <summary>
        /// Parsed bootloader list; BootLoaders is looked up by the signature value read from the
        /// device, and key 0 is the entry used when the signature is unknown.
        /// </summary>
        private XMLToBootLoaders _bootLoaderFile;
        /// <summary>
        /// Called with the new part number on each assignment of CurrentBootloader, when it has
        /// been set.
        /// </summary>
        private Action<int> _currentBootloaderChangedDelegate;
        private bool _commandConnected;
        /// <summary>
        /// Static, so a single lock object is shared by every Bootload instance; here only the
        /// Connected setter takes it.
        /// </summary>
        private static object CommsLock = new object();
        private static object PropLock = new object();

        private int _operationsCount;

        private MainModel theModel;
        private MainViewModel theViewModel;
        private BootLoadVM bootLoadVM;

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Accessors
        public BootLoaderInformation CurrentBootloader
        {
            get { return _currentBootloader; }
            // Reads value.PartNumber, so assigning null throws before the change event is raised.
            set
            {
                _currentBootloader = value;
                _currentBootloaderChangedDelegate?.Invoke(value.PartNumber);
                OnPropertyChanged(nameof(CurrentBootloader));
            }
        }

        public bool Connected
        {
            get { return _commandConnected; }
            set
            {
                // The change notification is raised while the lock is held, so handlers run inside
                // it.
                lock (CommsLock)
                {
                    _commandConnected = value;
                    OnPropertyChanged(nameof(Connected));
                }
            }
        }

        #endregion

        #region Constructors
        private BootLoaderInformation _currentBootloader;

        public Bootload(MainModel mod, MainViewModel mVM, BootLoadVM bVM)
        {
            this.theModel = mod;
            this.theViewModel = mVM;
            this.bootLoadVM = bVM;
            _sleepTimeAfterReset = 0;
            // The bootloader list is read from a Bootload folder beside the executing assembly;
            // the path is built from the assembly's folder.
            string assemblyLoc = Assembly.GetExecutingAssembly().Location;
            string bootloadFolder = Path.Combine(Path.GetDirectoryName(assemblyLoc), "Bootload", "BootLoaders.xml");
            // Load errors are kept in ExceptionsCaughtOnLoad instead of being thrown at once; the
            // constructor rethrows them below.
            _bootLoaderFile = new XMLToBootLoaders(bootloadFolder);
            //Set the current boot to the first in the list
            CurrentBootloader = _bootLoaderFile.BootLoaders[0];

            // The rethrow comes only after CurrentBootloader has already been set from key 0.
            if (_bootLoaderFile.ExceptionsCaughtOnLoad != null)
            {
                throw _bootLoaderFile.ExceptionsCaughtOnLoad;
            }


        }
        #endregion

        #region Member Functions

        /// <summary>
        /// Sends one read-signature command to the boot address. On a clean reply it takes the
        /// first four data bytes as the signature, returned in sig. It returns true only when that
        /// signature is a key in the bootloader list. An unknown signature is still returned in sig
        /// but selects key 0. A failed send leaves sig at 0 and CurrentBootloader unchanged.
        /// </summary>
        public bool BannerBus_ReadSignature(Comms commsIfc, string commPort, string baudRate, Parity paritySel, out int sig)
        {
            bool rtn = false;
            sig = 0;
            var source = new CancellationTokenSource(); //used for cancelling requests
            CancellationToken token = source.Token; //used for checking if cancellation was requested
            // Single-wire mode is read from the view model on each call and passed to both the
            // configuration and Send.
            bool singleWire = theViewModel.SingleWireChecked;

            List<int> msDelays = new List<int> { 500, 50, 1000 };
            commsIfc.ConfigureCommsWEcho(Comms.TimeoutPolicy.PolicyNone, 0, commPort, Comms.ConnectionType.ConnectionUART, 10, int.Parse(baudRate), msDelays, paritySel, token, "", 0, singleWire);
            ExtendedBannerBus busIfc = new ExtendedBannerBus(commsIfc, false);
            busIfc.TXAddress = ExtendedBannerBus.BootAddress;
            busIfc.TXCommandEnum = (byte)ExtendedBannerBus.Commands.CMD_READ_SIGNATURE;

            bool commandSentOK = busIfc.Send(10, 3, singleWire);
            // The reply must hold at least 5 bytes in RXMessageBin before the first four RXData
            // bytes are used.
            if (commandSentOK && busIfc.TXStatus == Comms.Errors.ERR_NONE && busIfc.RXStatus == Comms.Errors.ERR_NONE && busIfc.RXMessageBin.Count >= 5)
            {
                List<byte> sigBytes = busIfc.RXData.GetRange(0, 4);
                // BitConverter uses host byte order; on a little-endian host the bytes 0x01 0x02
                // 0x03 0x00 give 0x00030201, which is 197121.
                sig = BitConverter.ToInt32(sigBytes.ToArray());
                if (_bootLoaderFile.BootLoaders.ContainsKey(sig))
                {
                    CurrentBootloader = _bootLoaderFile.BootLoaders[sig];
                    rtn = true;
                }
                else
                {
                    CurrentBootloader = _bootLoaderFile.BootLoaders[0];//Set to the dummy bootloader
                }
            }
            return rtn;
        }

        /// <summary>
        /// Works like BannerBus_ReadSignature but can reset the device first; with autoBoot false
        /// the reset is skipped and counted as successful. Here an unknown signature also sets
        /// partNum back to 0, and the command is sent through the list overload of Send.
        /// </summary>
        public bool BannerBus_ReadSignatureWithRestart(Comms commsIfc, string commPort, string baudRate, Parity paritySel, out int partNum, bool autoBoot = true )
        {
            bool rtn = false;
            if (autoBoot == true)
            {
                // The reset goes through the view model's bus object, not commsIfc, and its result
                // decides whether the signature is read at all.
                rtn = theViewModel.gregBus.ResetDevice();
                Thread.Sleep(_sleepTimeAfterReset);
            }
            else
            {
                rtn = true;
            }

            bool rtnDevVals = false;
            partNum = 0;
            if (rtn == true)
            {
                
                var source = new CancellationTokenSource(); //used for cancelling requests
                CancellationToken token = source.Token; //used for checking if cancellation was requested
                bool singleWire = theViewModel.SingleWireChecked;

                List<int> msDelays = new List<int> { 500, 50, 1000 };
                commsIfc.ConfigureCommsWEcho(Comms.TimeoutPolicy.PolicyNone, 0, commPort, Comms.ConnectionType.ConnectionUART, 3, int.Parse(baudRate), msDelays, paritySel, token, "", 0, singleWire);
                ExtendedBannerBus busIfc = new ExtendedBannerBus(commsIfc, false);
                busIfc.TXAddress = ExtendedBannerBus.BootAddress;
                busIfc.TXCommandEnum = (byte)ExtendedBannerBus.Commands.CMD_READ_SIGNATURE;
                List<IMessage> messages = new List<IMessage>();
                messages.Add(busIfc);
                bool commandSentOK = busIfc.Send(messages, 25, singleWire);

                if (commandSentOK && busIfc.TXStatus == Comms.Errors.ERR_NONE && busIfc.RXStatus == Comms.Errors.ERR_NONE && busIfc.RXMessageBin.Count >= 5)
                {
                    // messages[0] is busIfc itself, so this reads the same RXData that the check
                    // above tested.
                    List<byte> sigBytes = ((ExtendedBannerBus)messages[0]).RXData.GetRange(0, 4);
                    partNum = BitConverter.ToInt32(sigBytes.ToArray());
                    if (_bootLoaderFile.BootLoaders.ContainsKey(partNum))
                    {
                        CurrentBootloader = _bootLoaderFile.BootLoaders[partNum];
                        rtnDevVals = true;
                    }
                    else
                    {
                        CurrentBootloader = _bootLoaderFile.BootLoaders[0];
                        partNum = 0;
                    }
                }
            }
            return rtnDevVals;
        }
        /// <summary>
        /// Reads blocks from startblock up to but not including endblock, one command per block.
        /// Good replies keep their data bytes. Failed blocks are skipped without a retry, so the
        /// list can be shorter than the range and later blocks move down in it, which is why
        /// callers compare counts. The loop is do-while, so at least one block is read even when
        /// endblock is not above startblock; with the default endblock 0 only startblock is read.
        /// </summary>
        private List<List<byte>> BannerBus_UniversalRead(Comms commsIfc, string commPort, string baudRate, Parity paritySel, ushort startblock, ushort endblock, ExtendedBannerBus.Commands theCommand )
        {
            List<List<byte>> rtn = new List<List<byte>>();
            //These parameters are for the CommsLib device
            var source = new CancellationTokenSource(); //used for cancelling requests
            CancellationToken token = source.Token; //used for checking if cancellation was requested

            bool singleWire = theViewModel.SingleWireChecked;
            List<int> msDelays = new List<int>{ 1000, 1000, 1700 };
            commsIfc.ConfigureCommsWEcho(Comms.TimeoutPolicy.PolicyNone, 0, commPort, Comms.ConnectionType.ConnectionUART, 10, int.Parse(baudRate), msDelays, paritySel, token, "", 0, singleWire);

            // Each good reply carries a 2-byte prefix before the block data; with Blocksize 32 the
            // expected RXDataLength is 34.
            int expectedPayloadBytes = CurrentBootloader.Blocksize + 2;

            ushort currentBlock = startblock;
            do
            {
                ExtendedBannerBus busIfc = new ExtendedBannerBus(commsIfc, false);
                //Prep the data
                List<byte> dataToSend = new List<byte>(2);
                // The block number goes low byte first; block 0x0123 is sent as 0x23 then 0x01.
                dataToSend.Add(Convert.ToByte( currentBlock & 0xFF));
                dataToSend.Add(Convert.ToByte((currentBlock >> 8) & 0xff));

                //Set the TX registers correctly
                busIfc.TXAddress = ExtendedBannerBus.BootAddress;
                busIfc.TXCommandEnum = (byte)theCommand;
                busIfc.TXData = dataToSend;
                bool commandSentOK = busIfc.Send(100, 3, singleWire);

                if (commandSentOK && busIfc.TXStatus == Comms.Errors.ERR_NONE && busIfc.RXStatus == Comms.Errors.ERR_NONE && 
                    busIfc.RXMessageBin.Count >= 5
                    && busIfc.RXDataLength == expectedPayloadBytes
                    )
                {
                    // Keeps only the Blocksize bytes that follow the 2-byte prefix.
                    rtn.Add(new List<byte>(busIfc.RXData.GetRange(2,CurrentBootloader.Blocksize)));
                }
                // Stops at block 0xFFFF because incrementing the ushort would wrap it to 0, and
                // the while test could then keep going.
                if (currentBlock == 0xFFFF)
                {
                    break;
                }
                currentBlock++;
                // Percent of the requested range done; with start 10 and end 20, after the third
                // block currentBlock is 13 and the bar shows 30.
                var progBarVal = 100.0 * (currentBlock - startblock) / (endblock - startblock);
                bootLoadVM.UpdateBtLoadProgBar((int)progBarVal);
            } while (currentBlock < endblock);

           return rtn;
        }

        /// <summary>
        /// Writes each buffer block to consecutive block numbers starting at startBlock; every
        /// block is sent even after a failure, and the result is true only if every block got a
        /// 1-byte reply.
        /// </summary>
        private bool BannerBus_UniversalWrite(Comms commsIfc, string commPort, string baudRate, Parity paritySel, List<List<byte>> buffer, ExtendedBannerBus.Commands theCommand, ushort startBlock)
        {
            bool rtn = true; //Set to true - so that any failure causes a change in return
            ushort currentBlock = startBlock;
            bool singleWire = theViewModel.SingleWireChecked;
            var source = new CancellationTokenSource(); //used for cancelling requests
            CancellationToken token = source.Token; //used for checking if cancellation was requested
            List<int> msDelays = new List<int> { 1500, 1500, 2000 };
            commsIfc.ConfigureCommsWEcho(Comms.TimeoutPolicy.PolicyNone, 0, commPort, Comms.ConnectionType.ConnectionUART, 10, int.Parse(baudRate), msDelays, paritySel, token, "", 0, singleWire);

            List<bool> successes = new List<bool>();

            foreach (List<byte> block in buffer)
            {
                // Each packet is the 2-byte block number, low byte first, followed by the block's
                // bytes as given; no padding is added at this step.
                List<byte> packet = new List<byte>(2 + CurrentBootloader.Blocksize);
                packet.Add(Convert.ToByte(currentBlock & 0xff));
                packet.Add(Convert.ToByte((currentBlock >> 8) & 0xff));
                packet.AddRange(block);

                ExtendedBannerBus busIfc = new ExtendedBannerBus(commsIfc, false);
                busIfc.TXAddress = ExtendedBannerBus.BootAddress;
                busIfc.TXCommandEnum = (byte)theCommand;
                busIfc.TXData = packet;
                //Prep the address for the next block
                if (currentBlock != 0xFFFF) { currentBlock++; }
                else
                {
                    // A block at number 0xFFFF is never sent: the method throws first, and the
                    // remaining blocks are not written.
                    throw new ArgumentOutOfRangeException("Writing to an invalid boot address.");
                }

                //Send the packet
                bool commandSentOK = busIfc.Send(30, 3, singleWire);
                //Check the response, only the length of the return data is needed

                if (commandSentOK && busIfc.TXStatus == Comms.Errors.ERR_NONE && busIfc.RXStatus == Comms.Errors.ERR_NONE &&
                    busIfc.RXDataLength == 1)
                {
                    successes.Add(true);
                }
                else
                {
                    successes.Add(false);
                }
                // currentBlock is already advanced, so after block n of a count of 10 this shows
                // n*10 percent.
                var progBarVal = 100.0 * (currentBlock - startBlock) / buffer.Count();
                bootLoadVM.UpdateBtLoadProgBar((int)progBarVal);
            }
            //Any failed block fails the whole write
            foreach (var writeResult in successes)
            {
                if (!writeResult)
                {
                    rtn = false;
                    break;
                }
            }
            return rtn;
        }

        /// <summary>
        /// Splits the first fileSize bytes into blocks; a trailing partial block, and any part past
        /// the end of buffer, is padded with 0xFF.
        /// </summary>
        private void BannerBus_BreakupBinaryFile(List<byte> buffer, int fileSize, ref List<List<byte>> blocks)
        {
            // The block count is a ceiling division. With Blocksize 32 and fileSize 70 it gives
            // (70+31)/32 = 3 blocks, and the last one holds 6 bytes plus 26 bytes of 0xFF.
            for (int iter = 0; iter < (fileSize + CurrentBootloader.Blocksize - 1) / CurrentBootloader.Blocksize; iter++)
            {
                List<byte> currentBlock = new List<byte>();
                int current_start = iter * CurrentBootloader.Blocksize;
                currentBlock = buffer.Skip(current_start).Take(CurrentBootloader.Blocksize).ToList();
                //This is a kluge to pad out the package as the hardware can write blocks that are less than 32 bytes
                if (currentBlock.Count != CurrentBootloader.Blocksize)
                {
                    currentBlock.AddRange(Enumerable.Repeat<byte>(0xff, CurrentBootloader.Blocksize - currentBlock.Count));
                }
                // Appends to the caller's list, so any blocks already in it stay ahead of the new
                // ones.
                blocks.Add(currentBlock);
            }
        }

        /// <summary>
        /// Resets the device if asked, reads the signature, then reads only the EEPROM block named
        /// by EEPROMVersionBlock (endblock defaults to 0) and formats the part number and version
        /// from it. Returns false with an empty string when the reset, the signature read or the
        /// block read fails.
        /// </summary>
        public bool BannerBus_GetEEPROMNumberAndVersion(Comms commsIfc, string commPort, string baudRate, Parity paritySel, out string NumberAndVersion, bool autoBoot = true)
        {
            bool rtnVal = false;
            NumberAndVersion = "";
            bool retVal = false;
            if (autoBoot == true)
            {
                retVal = theViewModel.gregBus.ResetDevice();
                Thread.Sleep(_sleepTimeAfterReset);
            }
            else
            {
                retVal = true;
            }

            int partNum;

            //First read the signature to get the current Boot Loader
            if (retVal == true && BannerBus_ReadSignature(commsIfc, commPort, baudRate, paritySel, out partNum))
            {
                // Also requires the selected bootloader's own PartNumber to equal the signature
                // just read.
                if (CurrentBootloader.PartNumber != 0 && CurrentBootloader.PartNumber == partNum)
                {
                    int block = CurrentBootloader.EEPROMVersionBlock;
                    int index = CurrentBootloader.EEPROMVersionIndex;
                    int blockSize = CurrentBootloader.Blocksize;

                    //Then read the required blocks for the Version Number and Part Number
                    List<List<byte>> eepromBlocks = BannerBus_ReadEEPROMBlocks(commsIfc, commPort, baudRate, paritySel, Convert.ToUInt16(block) );

                    if (eepromBlocks != null && eepromBlocks.Count >= 1 && eepromBlocks[0].Count == blockSize)
                    {
                        // Passes isHex false, EEPROMPartNumberBytes as the version byte count and
                        // IsFrameworkSoftware as the reverse-order flag.
                        NumberAndVersion = EEPartNumberAndVersion(index, CurrentBootloader.EEPROMVersionFormat, eepromBlocks[0],false, CurrentBootloader.EEPROMPartNumberBytes, CurrentBootloader.IsFrameworkSoftware);
                        rtnVal = true;
                    }
                }

            }
            return rtnVal;
        }

        /// <summary>
        /// Firmware-side counterpart of BannerBus_GetEEPROMNumberAndVersion. It reads the block at
        /// HexVersionBlock and formats it with PartNumberAndVersion in hex layout, using the
        /// default 3 version bytes and no reversal.
        /// </summary>
        public bool BannerBus_GetHexFileNumberAndVersion(Comms commsIfc, string commPort, string baudRate, Parity paritySel, out string versionString, bool autoBoot = true)
        {
            versionString = "";
            bool rtnVal = false;
            bool retVal = false;
            if (autoBoot == true)
            {
                retVal = theViewModel.gregBus.ResetDevice();
                Thread.Sleep(_sleepTimeAfterReset);
            }
            else
            {
                retVal = true;
            }

            int partNum;
            //First read the signature to get the current Boot Loader
            if (retVal == true && BannerBus_ReadSignature(commsIfc, commPort, baudRate, paritySel, out partNum))
            {
                if (CurrentBootloader.PartNumber != 0 && CurrentBootloader.PartNumber == partNum)
                {
                    int block = CurrentBootloader.HexVersionBlock;
                    int index = CurrentBootloader.HexVersionIndex;
                    int blockSize = CurrentBootloader.Blocksize;

                    //Then read the required blocks for the Version Number and Part Number
                    List<List<byte>> hexBlocks = BannerBus_ReadHexBlocks(commsIfc, commPort, baudRate, paritySel, Convert.ToUInt16(block));

                    if (hexBlocks != null && hexBlocks.Count >= 1 && hexBlocks[0].Count == blockSize)
                    {
                        rtnVal = true;
                        versionString = PartNumberAndVersion(index, CurrentBootloader.HexVersionFormat, hexBlocks[0], true);
                    }
                }

            }
            return rtnVal;
        }

        //Starting and ending blocks are the blocks to read
        public List<List<byte>> BannerBus_ReadHexBlocks(Comms commsIfc, string commPort, string baudRate, Parity paritySel, ushort startblock, ushort endblock = 0)
        {
            List<List<byte>> rtn = new List<List<byte>>();
            //abort if we dont have device
            if (CurrentBootloader.PartNumber != 0)
            {
                // With the default endblock 0 this reads startblock only; otherwise it stops
                // before endblock.
                rtn = BannerBus_UniversalRead(commsIfc, commPort, baudRate, paritySel, startblock, endblock, ExtendedBannerBus.Commands.CMD_READ_FIRMWARE_BLOCK);
            }
            return rtn;
        }

        /// <summary>
        /// Same as BannerBus_ReadHexBlocks but with the EEPROM block read command; it returns an
        /// empty list when the part number is 0.
        /// </summary>
        public List<List<byte>> BannerBus_ReadEEPROMBlocks(Comms commsIfc, string commPort, string baudRate, Parity paritySel, ushort startblock, ushort endblock=0)
        {
            List<List<byte>> rtn = new List<List<byte>>();
            //abort if we dont have device
            if (CurrentBootloader.PartNumber != 0)
            {

                rtn = BannerBus_UniversalRead(commsIfc, commPort, baudRate, paritySel, startblock, endblock, ExtendedBannerBus.Commands.CMD_READ_EEPROM_BLOCK);
            }
            return rtn;
        }

        /// <summary>
        /// Returns the whole firmware image joined into one list, or an empty list on any failure.
        /// The signature result is not checked, so a failed signature read that leaves an earlier
        /// bootloader selected still goes ahead with that one.
        /// </summary>
        public List<Byte> BannerBus_ReadEntireHex(Comms commsIfc, string commPort, string baudRate, Parity paritySel, bool autoBoot = true)
        {
            List<Byte> rtnArray = new List<Byte>();
            bool retVal = false;
            if (autoBoot == true)
            {
                retVal = theViewModel.gregBus.ResetDevice();
                Thread.Sleep(_sleepTimeAfterReset);
            }
            else
            {
                retVal = true;
            }

            if (retVal == true)
            {

                int partNum = 0;

                //First read the signature to get the current Boot Loader
                BannerBus_ReadSignature(commsIfc, commPort, baudRate, paritySel, out partNum);
                if (CurrentBootloader.PartNumber != 0)
                {

                    //Then blast the read commands for the HEX file
                    List<List<byte>> hexBlocks = new List<List<byte>>();
                    // FirmwareSize bytes from the first firmware block, MinFWAddress / Blocksize;
                    // a short read returns an empty list.
                    int numPacketsToReceive = CurrentBootloader.FirmwareSize / CurrentBootloader.Blocksize;
                    // With MinFWAddress 0, FirmwareSize 4096 and Blocksize 32 this reads blocks 0
                    // to 127 (the end value 128 is excluded), which is 128 blocks.
                    hexBlocks = BannerBus_ReadHexBlocks(commsIfc,commPort, baudRate, paritySel, Convert.ToUInt16(CurrentBootloader.MinFWAddress / CurrentBootloader.Blocksize), Convert.ToUInt16((CurrentBootloader.MinFWAddress + CurrentBootloader.FirmwareSize) / CurrentBootloader.Blocksize));

                    // A single skipped block makes the count differ, and then nothing is returned.
                    if (hexBlocks != null && hexBlocks.Count == numPacketsToReceive)
                    {
                        foreach (List<byte> Block in hexBlocks)
                        {
                            rtnArray.AddRange(Block);
                        }
                    }

                }
            }
            return rtnArray;
        }

        /// <summary>
        /// Same flow as BannerBus_ReadEntireHex for EEPROM, returning the bytes through eeprom. rtn
        /// is set inside the copy loop, so a read that expects zero blocks returns false.
        /// </summary>
        public bool BannerBus_ReadEntireEEPROM(Comms commsIfc, string commPort, string baudRate, Parity paritySel, out List<byte> eeprom, bool autoBoot = true)
        {
            eeprom = new List<byte>();
            bool rtn = false;
            bool retVal = false;
            if (autoBoot == true)
            {
                retVal = theViewModel.gregBus.ResetDevice();
                Thread.Sleep(_sleepTimeAfterReset);
            }
            else
            {
                retVal = true;
            }
            if (retVal == true) { 
                int partNum = 0;

            //First read the signature to get the current Boot Loader
            BannerBus_ReadSignature(commsIfc, commPort, baudRate, paritySel, out partNum);
                if (CurrentBootloader.PartNumber != 0)
                {

                    //Then blast the read commands for the EEPROM
                    List<List<byte>> eepromBlocks = new List<List<byte>>();
                    // Same rule as the firmware read: EEPSize bytes from MinEEPAddress.
                    int numPacketsToReceive = CurrentBootloader.EEPSize / CurrentBootloader.Blocksize;
                    // With MinEEPAddress 64, EEPSize 256 and Blocksize 32 this reads blocks 2 to
                    // 9, which is 8 blocks.
                    eepromBlocks = BannerBus_ReadEEPROMBlocks(commsIfc, commPort, baudRate, paritySel, Convert.ToUInt16(CurrentBootloader.MinEEPAddress / CurrentBootloader.Blocksize), Convert.ToUInt16((CurrentBootloader.MinEEPAddress + CurrentBootloader.EEPSize) / CurrentBootloader.Blocksize));

                    if (eepromBlocks != null && eepromBlocks.Count == numPacketsToReceive)
                    {
                        foreach (List<byte> Block in eepromBlocks)
                        {
                            eeprom.AddRange(Block);
                            rtn = true;
                        }
                    }
                }
            }
            return rtn;
        }

        /// <summary>
        /// Rejects a buffer larger than FirmwareSize, and does nothing when the part number is 0.
        /// Otherwise it splits the buffer into padded blocks, optionally resets, writes from block
        /// MinFWAddress / Blocksize, then reads the range back and compares. Returns true only if
        /// every block got a 1-byte reply and every written byte matches.
        /// </summary>
        public bool BannerBus_WriteHex(Comms commsIfc, string commPort, string baudRate, Parity paritySel, List<byte> buffer, bool autoBoot = true)
        {
            bool rtn = false;
            if (CurrentBootloader.PartNumber != 0 && buffer.Count <= CurrentBootloader.FirmwareSize)
            {
                bool retVal = false;

                List<List<byte>> hexBlocks = new List<List<byte>>();
                // This is a byte count: when the buffer comes within one block of FirmwareSize,
                // the whole firmware area is written, and the tail is padded with 0xFF.
                int sizeToWrite = GetNumPacketsWriteHexFileSize(buffer.Count);
                BannerBus_BreakupBinaryFile(buffer, sizeToWrite, ref hexBlocks);

                if (autoBoot == true)
                {
                    retVal = theViewModel.gregBus.ResetDevice();
                    Thread.Sleep(_sleepTimeAfterReset);
                }
                else
                {
                    retVal = true;
                }


                if (retVal == true) {

                    // The firmware start address expressed in blocks; MinFWAddress 2048 with
                    // Blocksize 64 gives block 32.
                    ushort firstBlock = Convert.ToUInt16(CurrentBootloader.MinFWAddress / CurrentBootloader.Blocksize);
                    rtn = BannerBus_UniversalWrite(commsIfc, commPort, baudRate, paritySel, hexBlocks, ExtendedBannerBus.Commands.CMD_WRITE_FIRMWARE_BLOCK, firstBlock);

                    //Verify the writing worked
                    if (rtn == true)
                    {
                        // Only the label changes; UniversalRead then drives the same progress bar
                        // from 0 again.
                        bootLoadVM.UpdateBtLoadProgBarLabel("Reading...");
                        //Then read the HEX file from the device
                        List<List<byte>> VerifyHexPackets = BannerBus_UniversalRead(commsIfc, commPort, baudRate, paritySel, firstBlock, 
                            (ushort)(firstBlock + hexBlocks.Count), ExtendedBannerBus.Commands.CMD_READ_FIRMWARE_BLOCK);
                        // A read-back with fewer blocks than were written fails here. The rtn test
                        // in the loop then skips the comparison, so VerifyHexPackets is never
                        // indexed past its end.
                        if (VerifyHexPackets == null || VerifyHexPackets.Count < hexBlocks.Count)
                        {
                            rtn = false;
                        }
                        for (var ct1 = 0; rtn && ct1 < hexBlocks.Count; ct1++)
                        {
                            for (var ct2 = 0; ct2 < hexBlocks[ct1].Count; ct2++)
                            {
                                if (hexBlocks[ct1][ct2] != VerifyHexPackets[ct1][ct2])
                                {
                                    rtn = false;
                                    break;
                                }
                            }
                            if (!rtn)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            return rtn;
        }

        /// <summary>
        /// Returns bytes, not packets. With FirmwareSize 4096 and Blocksize 32, a 4070-byte buffer
        /// gives 4096 because 4070+32 &gt; 4096, which means 128 blocks. A 1000-byte buffer stays
        /// 1000, which means 32 blocks.
        /// </summary>
        public int GetNumPacketsWriteHexFileSize(int bufferCount)
        {
            int rtnVal = 0;
            if(bufferCount + CurrentBootloader.Blocksize > CurrentBootloader.FirmwareSize)
            {
                rtnVal = CurrentBootloader.FirmwareSize;
            }
            else { 
                rtnVal = bufferCount; 
            }
            return rtnVal;
        }

        /// <summary>
        /// EEPROM counterpart of BannerBus_WriteHex. It is limited by EEPSize, writes with
        /// CMD_WRITE_EEPROM from block MinEEPAddress / Blocksize, and checks the result through
        /// BannerBus_ReadEEPROMBlocks.
        /// </summary>
        public bool BannerBus_WriteEEPROM(Comms commsIfc, string commPort, string baudRate, Parity paritySel, List<byte> buffer, bool autoBoot = true)
        {
            bool rtn = false;
            if (CurrentBootloader.PartNumber != 0 && buffer.Count <= CurrentBootloader.EEPSize)
            {
                bool retVal = false;

                List<List<byte>> eepromBlocks = new List<List<byte>>();
                int sizeToWrite = GetNumPacketsWriteEEPROMFileSize(buffer.Count);
                BannerBus_BreakupBinaryFile(buffer, sizeToWrite, ref eepromBlocks);
                if (autoBoot == true)
                {
                    retVal = theViewModel.gregBus.ResetDevice();
                    Thread.Sleep(_sleepTimeAfterReset);
                }
                else
                {
                    retVal = true;
                }


                if (retVal == true)
                {
                    ushort firstBlock = Convert.ToUInt16(CurrentBootloader.MinEEPAddress / CurrentBootloader.Blocksize);
                    rtn = BannerBus_UniversalWrite(commsIfc, commPort, baudRate, paritySel, eepromBlocks, ExtendedBannerBus.Commands.CMD_WRITE_EEPROM, firstBlock);

                    //Verify the writing worked
                    if (rtn == true)
                    {

                        List<List<byte>> VerifyEEPROMPackets = new List<List<byte>>();
                        // Reads back the blocks written, from the first configuration block.
                        ushort numPacketsToReceive = (ushort)eepromBlocks.Count;
                        VerifyEEPROMPackets = BannerBus_ReadEEPROMBlocks(commsIfc, commPort, baudRate, paritySel, firstBlock, Convert.ToUInt16(firstBlock + numPacketsToReceive));
                        // Unlike the firmware check, the read-back must return exactly as many
                        // blocks as were written.
                        if (VerifyEEPROMPackets != null && VerifyEEPROMPackets.Count == numPacketsToReceive)
                        {
                            for (var ct1 = 0; ct1 < eepromBlocks.Count; ct1++)
                            {
                                for (var ct2 = 0; ct2 < eepromBlocks[ct1].Count; ct2++)
                                {
                                    if (eepromBlocks[ct1][ct2] != VerifyEEPROMPackets[ct1][ct2])
                                    {
                                        rtn = false;
                                        break;
                                    }
                                }
                                if (!rtn)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            rtn = false;//Nothing was written
                        }
                    }
                }
            }


            return rtn;
        }

        /// <summary>
        /// Caps the byte count at the address span MaxEEPAddress - MinEEPAddress; with a span of
        /// 1024 a 1500-byte buffer gives 1024, and a 300-byte buffer stays 300.
        /// </summary>
        public int GetNumPacketsWriteEEPROMFileSize(int bufferCount)
        {
            int rtnVal = 0;
            if (bufferCount > (CurrentBootloader.MaxEEPAddress - CurrentBootloader.MinEEPAddress))
            {
                rtnVal = CurrentBootloader.MaxEEPAddress - CurrentBootloader.MinEEPAddress;
            }
            else
            {
                rtnVal = bufferCount;
            }
            return rtnVal;
        }

        /// <summary>
        /// Subtracts the first firmware block number from FirmwareSize / Blocksize; FirmwareSize
        /// 4096, MinFWAddress 1024 and Blocksize 32 give 128 - 32 = 96. Convert.ToUInt16 throws
        /// OverflowException for a quotient above 65535.
        /// </summary>
        public int GetNumPacketsReadHex()
        {
            return (Convert.ToUInt16(CurrentBootloader.FirmwareSize / CurrentBootloader.Blocksize) - Convert.ToUInt16(CurrentBootloader.MinFWAddress / CurrentBootloader.Blocksize)); 
        }

        /// <summary>
        /// Parses the version text from an image already in memory. It takes the block that starts
        /// HexVersionBlock * Blocksize bytes into buffer, so buffer index 0 is treated as block 0.
        /// Returns an empty string when the part number is 0, and GetRange throws if the buffer is
        /// too short.
        /// </summary>
        public string GetHexNumberAndVersionFromFile(List<byte> buffer)
        {
            string rtn = "";
            if (CurrentBootloader.PartNumber != 0)
            {
                int hexblockbytes = CurrentBootloader.HexVersionBlock * CurrentBootloader.Blocksize;

                rtn = PartNumberAndVersion(CurrentBootloader.HexVersionIndex, CurrentBootloader.HexVersionFormat, buffer.GetRange(hexblockbytes, CurrentBootloader.Blocksize).ToList(), true);

            }
            return rtn;
        }

        /// <summary>
        /// EEPROM counterpart of GetHexNumberAndVersionFromFile, using the same offset rule and the
        /// same arguments as BannerBus_GetEEPROMNumberAndVersion.
        /// </summary>
        public bool GetEEPROMNumberAndVersionFromFile(out string PartNandV, List<byte> buffer)
        {
            bool rtnVal = false; PartNandV = "";
            if (CurrentBootloader.PartNumber != 0)
            {

                int hexblockbytes = CurrentBootloader.EEPROMVersionBlock * CurrentBootloader.Blocksize;

                PartNandV = EEPartNumberAndVersion(CurrentBootloader.EEPROMVersionIndex, CurrentBootloader.EEPROMVersionFormat,
                    buffer.GetRange(hexblockbytes, CurrentBootloader.Blocksize).ToList(), false, CurrentBootloader.EEPROMPartNumberBytes, CurrentBootloader.IsFrameworkSoftware);
                // A Numerical result always contains " v ", and ASCII throws, so an empty string
                // comes only from any other format.
                if (PartNandV != "")
                {
                    rtnVal = true;
                }
            }

            return rtnVal;
        }

        public bool WriteEEPROMToDevice(List<Byte> buffer)
        {
            return false;
        }

        public bool WriteFirmwareToDevice(List<Byte> buffer)
        {
            return false;
        }

        #endregion
        public int MaxRegsPerOp { get { return _maxReg; } }
        /// <summary>
        /// Reads 3 + versionNumBytes bytes from the block, starting 5 before index. In hex layout
        /// the first versionNumBytes bytes are the version, reversed unless reverseVersionParse is
        /// set, and bytes 3 to 5 are the part number. Otherwise the first 3 bytes are the part
        /// number and the version follows. The result looks like "1000000 v 1.A.2".
        /// </summary>
        private String PartNumberAndVersion(int index, VersionFormat currentformat, List<byte> blocks, bool isHex, int versionNumBytes = 3, bool reverseVersionParse = false)
        {
            //Box it up!
            StringBuilder sb = new StringBuilder();

            if (currentformat == VersionFormat.Numerical)
            {
                // index must be at least 5 or GetRange throws; with index 10 and 3 version bytes
                // it reads block bytes 5 to 10.
                List<byte> gotBytes = blocks.GetRange(index - 5, 3 + versionNumBytes);
                List<byte> version = new List<byte>();
                List<byte> partNumber = new List<byte>();

                if (isHex == true)
                {
                    partNumber = gotBytes.GetRange(3, 3);
                    version = gotBytes.Take(versionNumBytes).ToList();
                    if (reverseVersionParse == false)
                    {
                        version.Reverse();
                    }
                }
                else
                {
                    version = gotBytes.GetRange(3, versionNumBytes);
                    partNumber = gotBytes.Take(3).ToList();
                    if (reverseVersionParse == true)
                    {
                        version.Reverse();
                    }
                }
                // A zero high byte makes the 3-byte part number a 4-byte int; 0x40 0x42 0x0F gives
                // 0x0F4240, which is 1000000 on a little-endian host.
                partNumber.Add(0);
                int partNum = BitConverter.ToInt32(partNumber.ToArray());

                sb.Append(partNum.ToString() + " v ");
                for (int x = 0; x < Math.Min(version.Count, 3); x++)
                {
                    // At most three version bytes are printed, each as unpadded hex, so 0x0A shows
                    // as A and 0x01 as 1.
                    sb.Append((x > 0 ? "." : "") + version[x].ToString("X"));
                }
            }
            else if (VersionFormat.ASCII == currentformat)
            {
                throw new NotImplementedException("Reading eeprom version in ascii not yet supported.");
            }
            return sb.ToString();
        }


        /// <summary>
        /// Same as PartNumberAndVersion but reads 4 + versionNumBytes bytes, and outside hex layout
        /// the version starts at offset 4, so the byte at offset 3 is skipped. With index 10 and 4
        /// version bytes, the part number comes from block bytes 5 to 7 and the version from 9 to
        /// 12, of which only three bytes are printed.
        /// </summary>
        private String EEPartNumberAndVersion(int index, VersionFormat currentformat, List<byte> blocks, bool isHex, int versionNumBytes = 4, bool reverseVersionParse = false)
        {
            //Box it up!
            StringBuilder sb = new StringBuilder();

            if (currentformat == VersionFormat.Numerical)
            {
                List<byte> gotBytes = blocks.GetRange(index - 5, 4 + versionNumBytes);
                List<byte> version = new List<byte>();
                List<byte> partNumber = new List<byte>();
                
                if (isHex == true)
                {
                    partNumber = gotBytes.GetRange(3, 3);
                    version = gotBytes.Take(versionNumBytes).ToList();
                    if (reverseVersionParse == false)
                    {
                        version.Reverse();
                    }
                }
                else
                {
                    version = gotBytes.GetRange(4,versionNumBytes);
                    partNumber = gotBytes.Take(3).ToList();
                    if (reverseVersionParse == true)
                    {
                        version.Reverse();
                    }
                }
                partNumber.Add(0);
                int partNum = BitConverter.ToInt32(partNumber.ToArray());

                sb.Append(partNum.ToString() + " v ");
                for (int x = 0; x < Math.Min(version.Count, 3); x++)
                {
                    sb.Append((x > 0 ? "." : "") + version[x].ToString("X"));
                }
            }
            else if (VersionFormat.ASCII == currentformat)
            {
                throw new NotImplementedException("Reading eeprom version in ascii not yet supported.");
            }
            return sb.ToString();
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
