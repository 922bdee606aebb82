/*
 * Wraps media controller calls for memory card and smart card media: most methods get a new
 * controller from MediaController.Factory on each call and report EncoreNetException failures as
 * StatusChippedFatalError rather than throwing. Read paths take a memory card log or a smart card
 * image file, parse it with TherapyDataParsing, validate and convert it into
 * PatientTherapyDeviceData, and map the outcome to a DeviceDataUploadStatus. The message path
 * keeps only active messages, builds a canned packet and a custom packet, encodes each into a
 * Setting, and writes both in one WriteSettings call. The class keeps no state between calls
 * beyond its constants.
 */
namespace EncoreLite.Infrastructure
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using Encore.BL.DataParsing;
    using Encore.BL.Encoder;
    using Encore.DataContainers;
    using Encore.DataContainers.Prescription;
    using Encore.DeviceManagement.Contract;
    using Encore.Exception;
    using Encore.Logger;
    using Encore.MediaController;
    using Encore.MediaController.Common;
    using Encore.PatientDeviceMessage.Contract;
    using Encore.Utilities;

    using Microsoft.Practices.EnterpriseLibrary.Validation;

    using Zentevik.Obtedex.TherapyDataContainers;
    using Zentevik.Obtedex.TherapyDataContainers.Base;
    using Zentevik.Obtedex.TherapyDataContainers.DataParsing.SmartCard;
    using Zentevik.Obtedex.TherapyDataContainers.DataParsing.SmartCard.SmartCardBlocks;
    using Zentevik.Obtedex.TherapyDataContainers.DataParsing.UDF;
    using Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging;
    using Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.CannedMessages;
    using Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.CustomMessages;
    using Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.Settings;
    using Zentevik.Obtedex.TherapyDataContainers.Exception;
    using Zentevik.Obtedex.TherapyDataContainers.PTD;
    using Zentevik.Obtedex.TherapyParsing.Main;

    using MediaController = Encore.MediaController;

    /// <summary>
    /// Utility Class that provides MediaController information
    /// </summary>
    public static class MediaControllerUtilities
    {
        #region Constants

        /// <summary>
        /// Smart Card image file name for Device Data
        /// </summary>
        private const string SC_IMAGE_FILENAME = "SmartCard.bin";

        /// <summary>
        /// Settings attribute identifying the patient
        /// </summary>
        private const string SETTINGS_ATTRIBUTE_PATIENT_ID = "PatientID";

        /// <summary>
        /// Constant representing patient data reset
        /// </summary>
        private const int PATIENT_DATA_RESET = 0x00008014;

        #endregion

        /// <summary>
        /// Determine the media that is currently attached
        /// </summary>
        /// <param name="currentAvaliableMedia">List of currently attached media</param>
        /// <returns>Return Code <see cref="MediaControllerStatus"/> </returns>
        public static MediaControllerStatus WhatMediaReadersArePresent(out List<MediaDescriptor> currentAvaliableMedia)
        {
            // Only EncoreNetException is caught, and the out list is then set to an empty list,
            // not null, so callers can iterate it even when the status is StatusChippedFatalError.
            // Any other exception goes to the caller.
            try
            {
                MediaController.MediaController mediaController = MediaController.MediaController.Factory();

                return mediaController.WhatMediaReadersArePresent(out currentAvaliableMedia);
            }
            catch (EncoreNetException ee)
            {
                Log.LogError("Error initializing the MediaController. Please check that the Smart Card Windows service is running.", ee, MethodBase.GetCurrentMethod().DeclaringType);
                currentAvaliableMedia = new List<MediaDescriptor>();
                return MediaControllerStatus.StatusChippedFatalError;
            }
        }

        /// <summary>
        /// Reads the settings from the card
        /// </summary>
        /// <param name="mediaDescriptor">ID of the media to be read</param>
        /// <param name="settings">Output the collection of settings</param>
        /// <returns>Return Code <see cref="MediaControllerStatus"/> </returns>
        public static MediaControllerStatus ReadSettings(MediaDescriptor mediaDescriptor, out List<Setting> settings)
        {
            // A null descriptor throws here, before any media work is done. The other failures in
            // this method come back as StatusChippedFatalError.
            if (mediaDescriptor == null)
            {
                throw new ArgumentNullException("mediaDescriptor");
            }

            // ValidateTransportType runs outside the try, so the EncoreNetException it throws for
            // DirectConnect or Modem reaches the caller. An unsupported type such as PCCard
            // returns false and falls through to the fatal status below.
            if (ValidateTransportType(mediaDescriptor))
            {
                try
                {
                    MediaController.MediaController mediaController = MediaController.MediaController.Factory();

                    // The controller reads by MediaID alone. The transport type was needed only
                    // for the check above.
                    return mediaController.ReadSettings(mediaDescriptor.MediaID, out settings);
                }
                catch (EncoreNetException ee)
                {
                    Log.LogError("Error initializing the MediaController. Please check that the Smart Card Windows service is running.", ee, MethodBase.GetCurrentMethod().DeclaringType);
                }
            }

            // Reached when the transport type is unsupported or the controller could not be
            // created. settings is set to an empty list, so the out value is never null on this
            // path.
            settings = new List<Setting>();
            return MediaControllerStatus.StatusChippedFatalError;
        }
      
        /// <summary>
        /// Erases the data from card
        /// </summary>
        /// <param name="mediaDescriptor">The media identifier</param>
        /// <returns>Return Code <see cref="MediaControllerStatus"/> </returns>
        public static MediaControllerStatus Erase(MediaDescriptor mediaDescriptor)
        {
            if (mediaDescriptor == null)
            {
                throw new ArgumentNullException("mediaDescriptor");
            }

            if (ValidateTransportType(mediaDescriptor))
            {
                try
                {
                    MediaController.MediaController mediaController = MediaController.MediaController.Factory();

                    // The status from EraseLastUsedDevice is passed through unchanged.
                    // StatusChippedFatalError comes only from an unsupported type or a failed
                    // controller creation.
                    return mediaController.EraseLastUsedDevice(mediaDescriptor.MediaID);
                }
                catch (EncoreNetException ee)
                {
                    Log.LogError("Error initializing the MediaController. Please check that the Smart Card Windows service is running.", ee, MethodBase.GetCurrentMethod().DeclaringType);
                }
            }

            return MediaControllerStatus.StatusChippedFatalError;
        }

        /// <summary>
        /// Writes the patient GUID
        /// </summary>
        /// <param name="mediaDescriptor">ID of the media to be read</param>
        /// <param name="patientGUID">GUID of the patient</param>
        /// <returns>Return Code <see cref="MediaControllerStatus"/> </returns>
        public static MediaControllerStatus WritePatientGuid(MediaDescriptor mediaDescriptor, Guid patientGUID)
        {
            if (mediaDescriptor == null)
            {
                throw new ArgumentNullException("mediaDescriptor");
            }

            // Starts as the fatal status, so an unsupported transport type returns it without
            // touching the media.
            MediaControllerStatus retVal = MediaControllerStatus.StatusChippedFatalError;

            if (ValidateTransportType(mediaDescriptor))
            {
                // The patient ID uses the same setting encoder as device prescription data. It is
                // one DeviceRxSetting, keyed and identified by SETTINGS_ATTRIBUTE_PATIENT_ID,
                // holding the Guid with ValueType typeof(Guid), placed in a one-entry dictionary
                // that is added to a DeviceRxData.
                IDictionary<string, DeviceRxSetting> settingsDictionary = new Dictionary<string, DeviceRxSetting>();
                DeviceRxSetting idSetting = new DeviceRxSetting();
                idSetting.ValueType = typeof(Guid);
                idSetting.ID = SETTINGS_ATTRIBUTE_PATIENT_ID;
                idSetting.CurrentValue = patientGUID;
                settingsDictionary.Add(
                    SETTINGS_ATTRIBUTE_PATIENT_ID, idSetting);

                List<Setting> encodedSettings = new List<Setting>();
                DeviceRxData deviceRxData = new DeviceRxData();
                deviceRxData.DeviceRxSettings.Add(settingsDictionary);

                // Encoding runs before the try, so an exception from Encoder.EncodeSettings
                // reaches the caller instead of becoming a status. The result is tagged
                // HardwareSettings for the descriptor's transport media.
                encodedSettings.Add(Encoder.EncodeSettings(deviceRxData, "Unknown", MediaControllerSettingType.HardwareSettings, mediaDescriptor.TransportMedia));

                try
                {
                    MediaController.MediaController mediaController = MediaController.MediaController.Factory();

                    // The single encoded setting is written in one WriteSettings call, with true
                    // as the third argument, the same value SendMessagesToMedia passes.
                    retVal = mediaController.WriteSettings(
                        mediaDescriptor.MediaID,
                        encodedSettings,
                        true);                   
                }
                catch (EncoreNetException ee)
                {
                    Log.LogError("Error initializing the MediaController. Please check that the Smart Card Windows service is running.", ee, MethodBase.GetCurrentMethod().DeclaringType);
                    retVal = MediaControllerStatus.StatusChippedFatalError;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Determines if the selected media is empty
        /// </summary>
        /// <param name="mediaDescriptor">The media identifier</param>
        /// <param name="isEmpty">Indicates if the selected media is empty</param>
        /// <returns>Return Code <see cref="MediaControllerStatus"/> </returns>
        public static MediaControllerStatus IsMediaEmpty(MediaDescriptor mediaDescriptor, out bool isEmpty)
        {
            if (mediaDescriptor == null)
            {
                throw new ArgumentNullException("mediaDescriptor");
            }

            MediaControllerStatus retVal = MediaControllerStatus.StatusChippedFatalError;

            // isEmpty is preset to false so the out value is defined when the transport type is
            // unsupported or the controller call fails. Callers should check the status before
            // relying on it.
            isEmpty = false;

            if (ValidateTransportType(mediaDescriptor))
            {                
                try
                {
                    MediaController.MediaController mediaController = MediaController.MediaController.Factory();

                    retVal = mediaController.IsMediaEmpty(mediaDescriptor.MediaID, out isEmpty);
                }
                catch (EncoreNetException)
                {
                    // Controller creation failures map to the fatal status without logging. The
                    // general catch below logs the exception.
                    retVal = MediaControllerStatus.StatusChippedFatalError;
                }
                catch (Exception ex)
                {                    
                    retVal = MediaControllerStatus.StatusChippedFatalError;
                    Log.LogError("Unable to execute the InitializeMedia Method", ex, MethodBase.GetCurrentMethod().DeclaringType);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Initializes the media
        /// </summary>
        /// <param name="mediaDescriptor">The media identifier</param>
        /// <param name="deviceMediaClass">Patient Device class for media file</param>
        /// <returns>Return Code <see cref="MediaControllerStatus"/> </returns>
        public static MediaControllerStatus InitializeMedia(MediaDescriptor mediaDescriptor, DeviceMediaClass deviceMediaClass)
        {
            if (mediaDescriptor == null)
            {
                throw new ArgumentNullException("mediaDescriptor");
            }

            MediaControllerStatus retVal = MediaControllerStatus.StatusChippedFatalError;

            // No ValidateTransportType check is made here, so the controller receives any
            // transport type, along with the unchanged deviceMediaClass.
            try
            {
                MediaController.MediaController mediaController = MediaController.MediaController.Factory();

                retVal = mediaController.InitializeMedia(mediaDescriptor.MediaID, deviceMediaClass);

            }
            catch (EncoreNetException)
            {
                retVal = MediaControllerStatus.StatusChippedFatalError;
            }
            catch (Exception ex)
            { 
                retVal = MediaControllerStatus.StatusChippedFatalError;
                Log.LogError("Unable to execute the InitializeMedia Method", ex, MethodBase.GetCurrentMethod().DeclaringType);
            }
            
            return retVal;
        }

        /// <summary>
        /// Uninitializes the media
        /// </summary>
        /// <param name="mediaDescriptor">The media identifier</param>
        /// <param name="deviceMediaClass">Patient Device class for media file</param>
        /// <returns>Return Code ,<see cref="MediaControllerStatus"/> </returns>
        public static MediaControllerStatus UninitializeMedia(MediaDescriptor mediaDescriptor, DeviceMediaClass deviceMediaClass)
        {
            if (mediaDescriptor == null)
            {
                throw new ArgumentNullException("mediaDescriptor");
            }

            MediaControllerStatus retVal = MediaControllerStatus.StatusChippedFatalError;

            try
            {
                MediaController.MediaController mediaController = MediaController.MediaController.Factory();

                // isEmpty starts as true, so if the controller leaves it unchanged nothing is
                // uninitialized. On empty media the method returns the IsMediaEmpty status.
                // Otherwise that status is replaced by the UninitializeMedia result.
                bool isEmpty = true;
                retVal = mediaController.IsMediaEmpty(mediaDescriptor.MediaID, out isEmpty);

                if (!isEmpty)
                {                    
                    retVal = mediaController.UninitializeMedia(mediaDescriptor.MediaID, deviceMediaClass);
                }
            }
            catch (EncoreNetException)
            {
                retVal = MediaControllerStatus.StatusChippedFatalError;
            }
            catch (Exception ex)
            {                
                retVal = MediaControllerStatus.StatusChippedFatalError;
                Log.LogError("Unable to execute the InitializeMedia Method", ex, MethodBase.GetCurrentMethod().DeclaringType);
            }

            return retVal;
        }

        /// <summary>
        /// Retrieves the therapy device data
        /// </summary>
        /// <param name="dataPath">the data path</param>
        /// <param name="mediaType">the transport medium through which the data was retrieved</param>
        /// <param name="deviceIdentifier">the deviceIndentifier</param>
        /// <param name="ptd">The therapy device data container</param>
        /// <param name="data">The data to be decoded</param>
        /// <returns>The indication of the status of the reading data <see cref="DeviceDataUploadStatus"/></returns>
        public static DeviceDataUploadStatus ReadCardDataFromDisk(string dataPath, MCTransportTypes mediaType, string deviceIdentifier, out PatientTherapyDeviceData ptd, out byte[] data)
        {
            // Only dataPath is checked up front. deviceIdentifier is checked later and only for
            // memory cards, because the smart card branch reads the file directly.
            if (string.IsNullOrEmpty(dataPath))
            {
                throw new ArgumentNullException("dataPath");
            }

            // The controller is created before the switch and outside any try, so a factory
            // failure throws to the caller, even for smart card images that never use the
            // controller.
            MediaController.MediaController mediaController = MediaController.MediaController.Factory();
            ptd = null;
            data = null;
            // Failure is the default, so transport types with empty cases return
            // UploadInsertStatusInsertFailure with ptd and data both null.
            DeviceDataUploadStatus retValue = DeviceDataUploadStatus.UploadInsertStatusInsertFailure;
            switch (mediaType)
            {
                // Memory Stick
                case MCTransportTypes.MemoryCard:
                    {
                        if (string.IsNullOrEmpty(deviceIdentifier))
                        {
                            throw new ArgumentNullException("deviceIdentifier");
                        }

                        // because of how the RT card serial numbers are setup, we need to use the ID format of the last used device when reading the logs
                        // the log container below may or may not contain the version number, it depends on the type of card
                        LogContainer logContainerOnCard;
                        string serialNumber;
                        string modelNumber;
                        string firmwareVersion;

                        // Reads the log stored under dataPath for this device at index 0. It
                        // returns the log bytes together with the serial number, model number and
                        // firmware version that are later copied onto the resulting PTD.
                        MediaControllerStatus readLogStatus = mediaController.ReadLog(dataPath, deviceIdentifier, MediaControllerLogType.NoSmartcardMediaOutputDirectiveSessionData, 0, out logContainerOnCard, out modelNumber, out serialNumber, out firmwareVersion);

                        // On any status other than StatusSuccess, data and ptd stay null and the
                        // result stays Failure.
                        if (readLogStatus == MediaControllerStatus.StatusSuccess)
                        {
                            // The raw log bytes are returned through data even if the conversion
                            // below fails, so callers receive the bytes alongside the status.
                            data = logContainerOnCard.Data;
                            retValue = MediaControllerUtilities.GetTherapyDeviceDataFromMemoryCard(serialNumber, modelNumber, firmwareVersion, data, out ptd);
                        }
                    }

                    break;

                // SC
                case MCTransportTypes.SmartCard:

                    // The whole file is read into memory. Because there is no try here, a missing
                    // or unreadable file makes File.ReadAllBytes throw to the caller.
                    data = File.ReadAllBytes(dataPath);

                    if (data != null)
                    {
                        // Unlike the memory card path, serial and model numbers here come from the
                        // card image itself, inside GetTherapyDeviceDataFromSCImage.
                        retValue = MediaControllerUtilities.GetTherapyDeviceDataFromSCImage(data, out ptd);
                    }                    

                    break;

                // Direct
                case MCTransportTypes.DirectConnect:
                    // Direct connect, modem, PC card, UDP network, emulated and simulated
                    // transports are accepted but do nothing, which leaves the Failure default.
                    break;
                
                // Modem
                case MCTransportTypes.Modem:
                    break;
                
                // PC Card
                case MCTransportTypes.PCCard:
                    break;
                
                // UDP Network
                case MCTransportTypes.UDPNetwork:
                    break;
                
                // Emulated
                case MCTransportTypes.Emulated:
                    break;
                
                // simulated
                case MCTransportTypes.Simulated:
                    break;
            }
         
            return retValue;
        }

        /// <summary>
        /// Copies the media content to a directory
        /// </summary>
        /// <param name="mediaDescriptor">The media identifier</param>
        /// <param name="dataPath">the data path that was being stored in</param>
        /// <returns>Return Code <see cref="MediaControllerStatus"/> </returns>
        public static MediaControllerStatus CopyMediaContent(MediaDescriptor mediaDescriptor, string dataPath)
        {
            if (mediaDescriptor == null)
            {
                throw new ArgumentNullException("mediaDescriptor");
            }
           
            // The controller is created outside a try, so a factory exception reaches the caller.
            MediaController.MediaController mediaController = MediaController.MediaController.Factory();

            // Transport types other than MemoryCard and SmartCard fall out of the switch and
            // return this fatal status.
            MediaControllerStatus returnValue = MediaControllerStatus.StatusChippedFatalError;
            switch (mediaDescriptor.TransportMedia)
            {
                // Memory Stick
                case MCTransportTypes.MemoryCard:
                    // For memory cards the image is copied straight to dataPath as given.
                    returnValue = mediaController.CopyLastDeviceImage(mediaDescriptor.MediaID, dataPath);
                    break;
                
                // SC
                case MCTransportTypes.SmartCard:
                    {
                        // For smart cards the image is written to a fixed file name inside
                        // dataPath. For example, a dataPath of export gives export\SmartCard.bin.
                        // A null dataPath makes Path.Combine throw ArgumentNullException.
                        string scImageFile = Path.Combine(dataPath, MediaControllerUtilities.SC_IMAGE_FILENAME);
                        returnValue = mediaController.CopyLastDeviceImage(mediaDescriptor.MediaID, scImageFile);
                    }
                    
                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// Method used to enforce the types of medias that are supported by the application
        /// </summary>
        /// <param name="mediaDescriptor">The media identifier</param>
        /// <returns>True if the transport type is supported</returns>
        private static bool ValidateTransportType(MediaDescriptor mediaDescriptor)
        {            
            // Gate for ReadSettings, Erase, WritePatientGuid and IsMediaEmpty. MemoryCard and
            // SmartCard pass, DirectConnect and Modem throw EncoreNetException, and every other
            // value returns false, so the caller reports StatusChippedFatalError. Callers have
            // already rejected a null descriptor.
            switch (mediaDescriptor.TransportMedia)
            {
                // Direct connect
                case MCTransportTypes.DirectConnect:
                    throw new EncoreNetException("Support for a direct connect device not implemented yet.");

                // Memory Stick
                case MCTransportTypes.MemoryCard:
                    return true;
                
                // Modem
                case MCTransportTypes.Modem:
                    throw new EncoreNetException("Support for a modem not implemented yet.");
                
                // SC
                case MCTransportTypes.SmartCard:
                    return true;
             
                default:
                    return false;
            }
        }

        /// <summary>
        /// Method to read data from memory card and convert to therapy media data.
        /// </summary>
        /// <param name="serialNumber">The device's serial number</param>
        /// <param name="modelNumber">The device's model number</param>
        /// <param name="firmwareVersion">The device's firmware version</param>
        /// <param name="logData">The log data on the media</param>
        /// <param name="ptd">The therapy device data container</param>
        /// <returns>Return Value indicating success or failure <see cref="DeviceDataUploadStatus"/> </returns>
        private static DeviceDataUploadStatus GetTherapyDeviceDataFromMemoryCard(string serialNumber, string modelNumber, string firmwareVersion, byte[] logData, out PatientTherapyDeviceData ptd)
        {
            // Failure is the default. It is returned when parsing gives no UDFDownload, when
            // validation finds fatal parsing errors, when there are no valid packets, or when any
            // exception is caught below.
            DeviceDataUploadStatus retValue = DeviceDataUploadStatus.UploadInsertStatusInsertFailure;
            UDFDownload udfDownload = null;

            ValidationResults isDataValid = null;
            ValidationResults isPTDValid = null;
            // ptd is cleared before the try so the out parameter is always assigned. If an
            // exception is caught after the conversion step, ptd keeps the converted object while
            // the status stays Failure.
            ptd = null;
            try
            {
                // convert the stream (the output of a memory stick read) to a UDFDownload
                udfDownload = TherapyDataParsing.ParseUDFDeviceLog(logData) as UDFDownload;

                // The parser's result is cast with as, so a log that parses to some other format
                // type is treated like a parse failure and returns Failure.
                if (udfDownload != null)
                {
                    isDataValid = TherapyDataValidation.ValidateIDeviceDataFormat(udfDownload);

                    // Conversion needs both no fatal parsing errors and at least one valid packet.
                    // Non-fatal validation problems are let through and only downgrade the status
                    // later.
                    if (!TherapyDataValidation.HasFatalParsingErrors(isDataValid) && udfDownload.ValidPackets.Count > 0)
                    {
                        DownloadInfo downloadInfo = TherapyDataConversion.ConvertIDeviceDataFormatToTherapyDeviceData(udfDownload);
                        ptd = downloadInfo.PTD;
                        // Identity fields from the memory card log replace whatever the conversion
                        // set, and the transport source is fixed to MemoryDevice.
                        ptd.SerialNumber = serialNumber;
                        ptd.ModelNumber = modelNumber;
                        ptd.DeviceFirmwareVersion = firmwareVersion;
                        ptd.TransportSource = TransportTypes.MemoryDevice;

                        // Waveform data is merged into the sessions before PTD validation runs, so
                        // validation checks the merged sessions.
                        TherapyDataConversion.IntegrateWaveformDataIntoPTDSessions(ptd);

                        isPTDValid = TherapyDataValidation.ValidateTherapyDeviceData(ptd);


                        // Duplicate data takes precedence over every other outcome, even when
                        // sessions exist.
                        if (ptd.IsDuplicateData)
                        {
                            // duplicate data
                            retValue = DeviceDataUploadStatus.UploadInsertStatusInsertDuplicateData;
                        }
                        else if (ptd.Sessions != null &&
                                 ptd.Sessions.Count > 0)
                        {
                            // With sessions present the upload counts as a success. It is a plain
                            // Success only when no packet was invalid and PTD validation passed.
                            // For example, 12 valid packets, 0 invalid and a valid PTD give
                            // Success, while 12 valid and 1 invalid give SuccessWithExceptions.
                            retValue = udfDownload.InvalidPackets.Count == 0
                                       &&
                                       isPTDValid.IsValid
                                ? DeviceDataUploadStatus.UploadInsertStatusInsertSuccess
                                : DeviceDataUploadStatus.
                                    UploadInsertStatusInsertSuccessWithExceptions;
                        }
                        else // no concs int the data
                        {
                            // no invalid packets and no fatal validation errors
                            if (udfDownload.InvalidPackets.Count == 0
                                && isPTDValid.IsValid
                                && !ContainsCorruptedData(udfDownload))
                            {
                                // With no sessions, clean data (no invalid packets, a valid PTD
                                // and no corruption diagnostic) is reported as DataNotForPatient
                                // rather than as a failure. Any one of those problems makes the
                                // result Failure.
                                retValue = DeviceDataUploadStatus.UploadInsertStatusInsertDataNotForPatient;
                            }
                            else
                            {
                                retValue = DeviceDataUploadStatus.UploadInsertStatusInsertFailure;
                            }
                        }
                    }
                }
            }
            catch (UdfException udfE)
            {
                // Each catch only logs a message naming the stage that failed. Every status
                // assignment above is the last step of its branch, so any exception caught here
                // returns Failure.
                Log.LogError(string.Format("Failure decoding udf data: exception ({0})", udfE.Message), udfE, MethodBase.GetCurrentMethod().DeclaringType);
            }
            catch (TherapyDeviceDataException ee)
            {
                Log.LogError(string.Format("Failure converting udf data to TherapyDeviceData: exception ({0})", ee.Message), ee, MethodBase.GetCurrentMethod().DeclaringType);
            }
            catch (Exception e)
            {
                Log.LogError(string.Format("General Failure decoding/storing udf data: exception ({0})", e.Message), e, MethodBase.GetCurrentMethod().DeclaringType);
            }

            return retValue;
        }

        /// <summary>
        /// Method to read data from TherapyDevice Data from a blob.
        /// </summary>
        /// <param name="data">The data to be decoded</param>
        /// <param name="ptd">The therapy device data container</param>
        /// <returns>Return Value indicating success or failure <see cref="DeviceDataUploadStatus"/> </returns>
        private static DeviceDataUploadStatus GetTherapyDeviceDataFromSCImage(byte[] data, out PatientTherapyDeviceData ptd)
        {
            DeviceDataUploadStatus retValue = DeviceDataUploadStatus.UploadInsertStatusInsertFailure;

            // reason is tracked alongside the status. It changes the returned value only when it
            // is LegacyCardNotSupported, which maps to DataNotForPatient instead of Failure.
            InvalidSmartcardFormatException.SmartCardDownloadFailureReasons reason = InvalidSmartcardFormatException.SmartCardDownloadFailureReasons.NoError;

            IDeviceDataFormat sc = null;
            // Serial and model numbers default to empty strings and stay empty on the PTD unless
            // the card's user ID block is a UserIDBlockV2.
            string serialNumber = string.Empty;
            string modelNumber = string.Empty;
            ptd = null;

            // The declaring type is captured once so both catch blocks can use it as the log
            // source.
            Type source = MethodBase.GetCurrentMethod().DeclaringType;
            try
            {
                // Parsing may return any IDeviceDataFormat. Only a SmartCardTypeZero with a
                // non-null CDB continues; anything else reaches the catch below through an
                // InvalidSmartcardFormatException with reason MaximumValue and ends as Failure.
                sc = TherapyDataParsing.ParseSmartCardData(data);

                SmartCardTypeZero smartCardData = sc as SmartCardTypeZero;

                /* we must check for CDB != null
                 * in cases of parsing a legacy card the CDB is null, but since we don't care about the CDB
                 * we allow CDB and UIDB to be null and call the legacy card successful */
                if (smartCardData != null && smartCardData.CDB != null)
                {
                    // Format validation runs on the parsed card before conversion. Its results
                    // either allow conversion or, when they contain fatal errors, supply the
                    // failure reason.
                    ValidationResults isValid = TherapyDataValidation.ValidateIDeviceDataFormat(sc);

                    UserIDBlockV2 userIDBlock = smartCardData.UIDB as UserIDBlockV2;
                    if (userIDBlock != null)
                    {
                        serialNumber = userIDBlock.SerialNumber;
                        modelNumber = userIDBlock.ModelNumber;
                    }

                    if (TherapyDataValidation.HasFatalParsingErrors(isValid) == false)
                    {
                        DownloadInfo downloadInfo = TherapyDataConversion.ConvertIDeviceDataFormatToTherapyDeviceData(sc);
                        ptd = downloadInfo.PTD;
                        ptd.ModelNumber = modelNumber;
                        ptd.SerialNumber = serialNumber;

                        ValidationResults isValidConc = TherapyDataValidation.ValidateTherapyDeviceData(ptd);

                        // Duplicate data is checked first and overrides the session-count checks.
                        if (ptd.IsDuplicateData)
                        {
                            retValue = DeviceDataUploadStatus.UploadInsertStatusInsertDuplicateData;
                        }
                        else if (smartCardData.CDB.InvalidSessionCount > 0
                                 ||
                                 ptd.Sessions.Count !=
                                 smartCardData.CDB.
                                     TrendSessions.Count)
                        {
                            // Reached when the card reports invalid sessions, or when the number
                            // of converted sessions differs from the CDB's trend session count.
                            // For example, 7 trend sessions with 5 converted gives
                            // SuccessWithExceptions, while 7 with 0 converted gives Failure with
                            // reason ParseError.
                            if (ptd.Sessions.Count > 0)
                            {
                                retValue =
                                    DeviceDataUploadStatus.UploadInsertStatusInsertSuccessWithExceptions;
                                reason =
                                    InvalidSmartcardFormatException.
                                        SmartCardDownloadFailureReasons.
                                        IncompleteDayErrorForSavedDays;
                            }
                            else
                            {
                                retValue =
                                    DeviceDataUploadStatus.UploadInsertStatusInsertFailure;
                                reason =
                                    InvalidSmartcardFormatException.
                                        SmartCardDownloadFailureReasons.
                                        ParseError;
                            }
                        }
                        else
                        {
                            // Counts matched and no session was invalid. An image with no sessions
                            // and no questionnaires is DataNotForPatient; one with either sessions
                            // or questionnaires is Success.
                            if (ptd.Sessions.Count == 0 && downloadInfo.PatientQuestionnaires.Questionnaires.Count == 0)
                            {
                                retValue =
                                    DeviceDataUploadStatus.
                                        UploadInsertStatusInsertDataNotForPatient;
                            }
                            else
                            {
                                retValue =
                                    DeviceDataUploadStatus.
                                        UploadInsertStatusInsertSuccess;
                            }
                        }
                    }
                    else
                    {
                        // Fatal format errors leave the status at Failure unless the first keyed
                        // validation result names LegacyCardNotSupported, which is reported as
                        // DataNotForPatient.
                        reason = DetermineDownloadFailureReason(isValid);
                        if (reason ==
                            InvalidSmartcardFormatException.
                                SmartCardDownloadFailureReasons.
                                LegacyCardNotSupported)
                        {
                            retValue =
                                DeviceDataUploadStatus.
                                    UploadInsertStatusInsertDataNotForPatient;
                        }
                    }
                }
                else
                {
                    throw new InvalidSmartcardFormatException(
                        "Undefined parsing error",
                        InvalidSmartcardFormatException.
                            SmartCardDownloadFailureReasons.MaximumValue);
                }
            }
            catch (InvalidSmartcardFormatException ex)
            {
                Log.LogError(
                    "Exception in InsertSmartCardData. Error parsing smartcard " +
                    ex.Message, ex, source);

                // The exception's own reason decides the outcome, using the same mapping as the
                // validation path. LegacyCardNotSupported becomes DataNotForPatient; anything
                // else, including the MaximumValue thrown above, becomes Failure.
                reason = ex.Reason;
                switch (reason)
                {
                    case InvalidSmartcardFormatException.SmartCardDownloadFailureReasons.LegacyCardNotSupported:
                        retValue =
                            DeviceDataUploadStatus.
                                UploadInsertStatusInsertDataNotForPatient;
                        break; 
                    default:
                        retValue =
                            DeviceDataUploadStatus.UploadInsertStatusInsertFailure;
                        break; 
                }
            }
            catch (Exception ex)
            {
                Log.LogError(
                    "Exception in InsertSmartCardData. General system error " +
                    ex.Message, ex, source);

                // Any other exception, including an ArgumentException from Enum.Parse in
                // DetermineDownloadFailureReason, ends as Failure.
                retValue = DeviceDataUploadStatus.UploadInsertStatusInsertFailure;
            }

            return retValue;
        }

        /// <summary>
        /// Method to Determine Failure Reason
        /// </summary>
        /// <param name="validationResults">The validation results</param>
        /// <returns>Return Code <see cref="InvalidSmartcardFormatException.SmartCardDownloadFailureReasons"/> </returns>
        private static InvalidSmartcardFormatException.SmartCardDownloadFailureReasons DetermineDownloadFailureReason(
            ValidationResults validationResults)
        {
            // Returns NoError when no result carries a key. Otherwise the first non-null Key is
            // parsed case-sensitively as a member name of SmartCardDownloadFailureReasons, and
            // later results are ignored. A key that names no member makes Enum.Parse throw
            // ArgumentException. For example, a key of LegacyCardNotSupported yields that value.
            InvalidSmartcardFormatException.SmartCardDownloadFailureReasons retValue = InvalidSmartcardFormatException.SmartCardDownloadFailureReasons.NoError;

            foreach (ValidationResult result in validationResults)
            {
                if (result.Key != null)
                {
                    retValue =
                        (InvalidSmartcardFormatException.
                            SmartCardDownloadFailureReasons)Enum.Parse(
                                retValue.GetType(), result.Key, false);
                    break;
                }
            }

            return retValue;
        }

        /// <summary>
        /// Method to Check for Corrupted Data
        /// </summary>
        /// <param name="udfDownload">The UDF download</param>
        /// <returns>Returns a true or false value if the file contains corrupted data</returns>
        private static bool ContainsCorruptedData(UDFDownload udfDownload)
        {
            // Stops at the first diagnostic in the MemoryDeviceData category with code 1. A null
            // diagnostics list counts as not corrupted.
            bool retValue = false;

            if (udfDownload.DeviceDiagnostics != null)
            {
                foreach (DeviceDiagnostic dd in udfDownload.DeviceDiagnostics)
                {
                    if (dd.Category == DeviceDiagnosticCategory.MemoryDeviceData &&
                        dd.Code == 0x00000001)
                    {
                        retValue = true;
                        break;
                    }
                }
            }

            return retValue;
        }

        /// <summary>
        /// Method to retrieve the device reset time from the log data
        /// </summary>
        /// <param name="logData">File data from SC card</param>
        /// <returns>device reset timestamp in DateTime format</returns>
        public static DateTime DeviceReset(byte[] logData)
        {
            UDFDownload udfDownload = null;
            DateTime? dateTimeDeviceCleared = null;
            // DateTime.MinValue is returned whenever no reset time can be found, so callers
            // compare against it instead of checking for null.
            DateTime deviceResetDateTime = DateTime.MinValue;

            // There is no try here, so parse or conversion exceptions reach the caller. A result
            // that is not a UDFDownload returns DateTime.MinValue.
            udfDownload = TherapyDataParsing.ParseUDFDeviceLog(logData) as UDFDownload;

            if (udfDownload != null)
            {
                DownloadInfo downloadInfo = TherapyDataConversion.ConvertIDeviceDataFormatToTherapyDeviceData(udfDownload);

                // A time is returned only when diagnostics are present and non-empty, a reset
                // event is found, and the conversion produced a PTD. If any of these is missing
                // the result is DateTime.MinValue.
                if (downloadInfo.DeviceDiagnostics != null && downloadInfo.DeviceDiagnostics.Count > 0)
                {
                    dateTimeDeviceCleared = GetDeviceClearedFromDownload(downloadInfo);

                    // can't determine a device cleared time if the download info found no data
                    if (dateTimeDeviceCleared.HasValue && downloadInfo.PTD != null)
                    {
                        deviceResetDateTime = dateTimeDeviceCleared.Value;
                    }
                }
            }

            return deviceResetDateTime;
        }

        /// <summary>
        /// Returns the latest patient data reset timestamp from the download's diagnostics, or null
        /// when the download or its diagnostics are null or no such event exists.
        /// </summary>
        static DateTime? GetDeviceClearedFromDownload(DownloadInfo dl)
        {
            if (dl == null || dl.DeviceDiagnostics == null)
            {
                return null;
            }

            // Keeps only DeviceSetting diagnostics whose code equals PATIENT_DATA_RESET and sorts
            // their timestamps newest first, so the first entry is the latest. For example, reset
            // events at 09:00 and 14:30 on the same day return 14:30.
            IList<DateTime> dates = (from d in dl.DeviceDiagnostics
                                     where d.Category == DeviceDiagnosticCategory.DeviceSetting &&
                                     d.Code == PATIENT_DATA_RESET
                                     orderby d.Timestamp descending
                                     select d.Timestamp).ToList();

            if (dates != null && dates.Count > 0)
            {
                return dates[0]; // the first 'patient data reset' event is the most recent device cleared event                
            }

            return null;
        }

        /// <summary>
        /// Sends all messages (both preemptive and not)
        /// </summary>
        /// <param name="messageSet">set of messages</param>
        /// <param name="deviceFeatureInfo">device features info</param>
        /// <param name="mediaDescriptor">The media identifier</param>
        /// <param name="keepMessagesOnMediaAfterDelivery">whether or not to keep messages on media after upload</param>
        /// <returns>Return Code <see cref="MediaControllerStatus"/> </returns>
        public static MediaControllerStatus SendMessagesToMedia(PatientMessageSet messageSet, DeviceFeatureInfo deviceFeatureInfo, MediaDescriptor mediaDescriptor, bool keepMessagesOnMediaAfterDelivery)
        {
            // Starts as the fatal status, which is what gets returned if the controller cannot be
            // created.
            MediaControllerStatus status = MediaControllerStatus.StatusChippedFatalError;

            // Both encoded settings are collected here so they reach the media in one
            // WriteSettings call, canned first and custom second.
            List<Setting> settings = new List<Setting>();

            try
            {
                // Only Active messages are sent. Templated ones become the canned packet, which
                // carries the set's ClearFactoryMessages flag, and Custom ones become the custom
                // packet. A null messageSet or Messages list throws inside the try and ends as
                // StatusChippedFatalError.
                CannedMessagePacket cannedMessagePacket = MapMessageSetToCannedMessagePacket(messageSet.Messages.Where(x => x.MessageState == MessageState.Active && x.MessageType == MessageType.Templated).ToList(), messageSet.MessageInteraction.ClearFactoryMessages);
                CustomMessagePacket customMessagePacket = MapMessageSetToCustomMessagePacket(messageSet.Messages.Where(x => x.MessageState == MessageState.Active && x.MessageType == MessageType.Custom).ToList());
               
                // cast to List so that we dont have to do internal logic with the payload for adding to list
                List<byte> cannedContainer = (List<byte>)cannedMessagePacket.Encode();
                // The payload is wrapped as a PreemptiveMessageStructure setting, and
                // keepMessagesOnMediaAfterDelivery decides whether it is marked use-once.
                Setting messageContainerSetting = GetMediaControllerSettingFromPayloadEB(cannedContainer, deviceFeatureInfo, MediaControllerSettingType.PreemptiveMessageStructure, keepMessagesOnMediaAfterDelivery);
                settings.Add(messageContainerSetting);

                // cast to List so that we dont have to do internal logic with the payload for adding to list
                List<byte> textContainer = (List<byte>)customMessagePacket.Encode();
                // Custom text is added as a UserTextMessageStructure setting built the same way.
                Setting textContainerSetting = GetMediaControllerSettingFromPayloadEB(textContainer, deviceFeatureInfo, MediaControllerSettingType.UserTextMessageStructure, keepMessagesOnMediaAfterDelivery);
                settings.Add(textContainerSetting);

                MediaController.MediaController mediaController;
                try
                {
                    // A factory failure gets the service-specific log message and returns early.
                    // Any other exception goes to the outer catch.
                    mediaController = MediaController.MediaController.Factory();
                }
                catch (EncoreNetException ee)
                {
                    Log.LogError("Error initializing the MediaController. Please check that the Smart Card Windows service is running.", ee, MethodBase.GetCurrentMethod().DeclaringType);
                    return status;
                }

                // The controller's status for the combined write is returned as is.
                status = mediaController.WriteSettings(mediaDescriptor.MediaID, settings, true);
            }
            catch (Exception exception)
            {
                Log.LogError("Error sending messages to card.", exception, MethodBase.GetCurrentMethod().DeclaringType);
                return MediaControllerStatus.StatusChippedFatalError;
            }

            return status;
        }

        // Creates a map from messageSet to Canned (Templated) Message Packet
        #region CannedLogParsing
        private static CannedMessagePacket MapMessageSetToCannedMessagePacket(List<Message> cannedMessages, bool clearFactoryMessages)
        {
            CannedMessagePacket retVal;
            List<BaseMessage> cannedMessageList = new List<BaseMessage>();

            // Build CannedMessages from the template
            foreach (Message cannedMessage in cannedMessages)
            {
                // Each message gets its own settings list: a start time from EffectiveDate in C
                // time form, then a repetition setting only when the interval is not Once. The
                // repeat count sent is RecurrenceCount plus Common.AdjustRecurrenceCount cast to
                // UInt32, and the interval enum value is cast directly.
                List<BaseSetting> cannedMessageSettings = new List<BaseSetting>();
                DateTimeSetting dateTimeSetting = new DateTimeSetting(Conversions.DateTimeToCtimeStructure(cannedMessage.EffectiveDate));
                cannedMessageSettings.Add(dateTimeSetting);

                if (cannedMessage.RecurrenceInterval != MessageIntervalDays.Once)
                {
                    RepetitionSetting repetitionSetting = new RepetitionSetting((UInt32)cannedMessage.RecurrenceInterval, (UInt32)(cannedMessage.RecurrenceCount + Common.AdjustRecurrenceCount));
                    cannedMessageSettings.Add(repetitionSetting);
                }

                // The template ID is taken from MessageID.Value, and the control setting carries
                // the message's PreemptiveMessage flag.
                MessageTemplateIDSetting messageTemplateIDSetting = new MessageTemplateIDSetting(cannedMessage.MessageID.Value);
                CannedMessageControlSetting cannedMessageControlSetting = new CannedMessageControlSetting(cannedMessage.PreemptiveMessage);

                CannedMessage builtMessage = new CannedMessage(messageTemplateIDSetting, cannedMessageControlSetting, cannedMessageSettings);

                cannedMessageList.Add(builtMessage);
            }

            // The global control setting records the absolute C time format used above and the
            // number of messages built. For example, 3 active templated messages give a count of
            // 3, and an empty list gives 0 with no messages.
            GlobalControlSetting globalControlSetting = new GlobalControlSetting(DateTimeFormat.AbsoluteCTime, (uint)cannedMessageList.Count);

            // When ClearFactoryMessages is set, an EraseFactoryMessagesSetting is passed into the
            // packet as an extra part. Otherwise the packet holds only the global control setting
            // and the messages.
            if (clearFactoryMessages)
            {
                retVal = new CannedMessagePacket(globalControlSetting, new EraseFactoryMessagesSetting(), cannedMessageList);
            }
            else
            {
                retVal = new CannedMessagePacket(globalControlSetting, cannedMessageList);
            }

            return retVal;
        }

        // Creates a map from messageSet to Custom Message Packet
        private static CustomMessagePacket MapMessageSetToCustomMessagePacket(List<Message> customMessages)
        {
            List<BaseMessage> customMessageList = new List<BaseMessage>();

            // Build CustomMessages from the Device Template
            foreach (Message customMessage in customMessages)
            {
                // Custom messages use the same start-time and repetition settings as canned ones.
                // Instead of a template ID they carry their text in a MessageTextSetting along
                // with a default CustomMessageControlSetting.
                List<BaseSetting> customMessageSettings = new List<BaseSetting>();

                DateTimeSetting dateTimeSetting = new DateTimeSetting(Conversions.DateTimeToCtimeStructure(customMessage.EffectiveDate));
                customMessageSettings.Add(dateTimeSetting);

                if (customMessage.RecurrenceInterval != MessageIntervalDays.Once)
                {
                    // Adjust the count for the device's recurrence handling
                    RepetitionSetting repetitionSetting = new RepetitionSetting((UInt32)customMessage.RecurrenceInterval, (UInt32)(customMessage.RecurrenceCount + Common.AdjustRecurrenceCount));
                    customMessageSettings.Add(repetitionSetting);
                }

                CustomMessageControlSetting customMessageControlSetting = new CustomMessageControlSetting();
                MessageTextSetting messageTextSetting = new MessageTextSetting(customMessage.MessageText);

                // The fully qualified name selects the CustomMessage type from the CannedMessages
                // namespace among the many imported namespaces.
                Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.CannedMessages.CustomMessage builtMessage = new Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.CannedMessages.CustomMessage(customMessageControlSetting, messageTextSetting, customMessageSettings);

                customMessageList.Add(builtMessage);
            }

            // The message count is stored in its own setting next to the list, so an empty input
            // gives a count of 0.
            NumberOfMessagesSetting numberOfMessagesSetting = new NumberOfMessagesSetting(customMessageList.Count);
            return new CustomMessagePacket(numberOfMessagesSetting, customMessageList);
        }

        /// <summary>
        /// Gets Media Controller Setting From Payload
        /// </summary>
        /// <param name="messagePayload">encoded payload</param>
        /// <param name="deviceFeatureInfo">device features info</param>
        /// <param name="messageType">type of message</param>
        /// <param name="keepMessagesOnMediaAfterDelivery">indicates whether or not to keep messages on media after delivery</param>
        /// <returns>the converted setting</returns>
        private static Encore.MediaController.Common.Setting GetMediaControllerSettingFromPayloadEB(List<byte> messagePayload, DeviceFeatureInfo deviceFeatureInfo, MediaControllerSettingType messageType, bool keepMessagesOnMediaAfterDelivery)
        {
            #region error checking
            // configId stays -1 only on paths that return null, because a call to the encoder
            // always assigns it through its out parameter.
            int configId = -1;
            List<byte> setConfigPacket;
            // A null or empty payload is logged and yields null, as does a false result from
            // EncodeMessagesIntoUDFSetConfigPacket. In both cases callers receive null, not an
            // exception.
            if (messagePayload != null && messagePayload.Count > 0)
            {
                if (!DataEncodeDecode.EncodeMessagesIntoUDFSetConfigPacket(messagePayload, messageType, deviceFeatureInfo, out setConfigPacket, out configId))
                {
                    Log.LogError("Unknown error occured while encoding messages in to set config packet, method returned false", MethodBase.GetCurrentMethod().DeclaringType);
                    return null;
                }
            }
            else
            {
                Log.LogError("Unknown error, Set config payload is null", MethodBase.GetCurrentMethod().DeclaringType);
                return null;
            }
            #endregion error checking

            Setting setting = new Setting();
            setting.Type = messageType;

            // The encoded packet becomes the setting's byte value. UseOnce is the inverse of
            // keepMessagesOnMediaAfterDelivery, so passing false marks the setting use-once. The
            // config ID from the encoder is attached as well.
            if (setConfigPacket != null)
            {
                setting.Value = setConfigPacket.ToArray();
                setting.UseOnce = !keepMessagesOnMediaAfterDelivery;
                setting.ConfigID = configId;
            }
            else
            {
                Log.LogError("Unknown error occured while encoding messages in to set config packet, pacekt was null", MethodBase.GetCurrentMethod().DeclaringType);
                return null;
            }

            return setting;
        }
        #endregion CannedLogParsing
    }
}
