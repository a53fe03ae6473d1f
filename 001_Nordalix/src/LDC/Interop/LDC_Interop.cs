/*
 * Defines the platform's shared COM enumerations, each with its own Guid so it keeps a fixed
 * identity in the type library. Members marked TypeLibVar FHidden are hidden from type-library
 * browsers, but their values stay usable.
 */
using System;
using System.Runtime.InteropServices;

namespace Nordalix.LDC.Interop
{
    #pragma warning disable 1591

    /// <summary>
    /// The bit values are read 1, write 2, add 4 and delete 8, and every other member is a sum of
    /// these; for example ReadWriteAdd 7 = 1 + 2 + 4. Full and ReadWriteAddDelete share 15, so
    /// turning 15 into text may give either name. Undefined, at -1, lies outside the bit scheme.
    /// </summary>
    [Guid("8545A1E1-7815-11D4-BE69-0050042082C2")]
    public enum ldcAccessEnum
    {
        ldcAccessUndefined = -1,
        ldcAccessNone = 0,
        ldcAccessRead = 1,
        ldcAccessWrite = 2,
        ldcAccessReadWrite = 3,
        ldcAccessAdd = 4,
        ldcAccessReadAdd = 5,
        ldcAccessWriteAdd = 6,
        ldcAccessReadWriteAdd = 7,
        ldcAccessDelete = 8,
        ldcAccessReadDelete = 9,
        ldcAccessWriteDelete = 10,
        ldcAccessReadWriteDelete = 11,
        ldcAccessAddDelete = 12,
        ldcAccessReadAddDelete = 13,
        ldcAccessWriteAddDelete = 14,
        ldcAccessFull = 15,
        ldcAccessReadWriteAddDelete = 15,
    } // ldcAccessEnum 

    [Guid("0E6482A4-C487-48C8-BDF7-7BFFD557CF0C")]
    public enum ldcCompressionEnum
    {
        ldcCompressionNone = 0,
        ldcCompressionZip = 1,
    } // ldcCompressionEnum 

    [Guid("EF4E67B1-744C-11D4-BE69-0050042082C2")]
    public enum ldcDatasetFormatEnum
    {
        ldcDatasetFormatADORecordset = 1,
        ldcDatasetFormatXML = 2,
        ldcDatasetFormatXMLDocument = 3,
        [TypeLibVar(TypeLibVarFlags.FHidden)]
        ldcDatasetFormatXMLCompressionZIP = 4,
        [TypeLibVar(TypeLibVarFlags.FHidden)]
        ldcDatasetFormatXMLCompressionBWT = 5,
        [TypeLibVar(TypeLibVarFlags.FHidden)]
        ldcDatasetFormatXMLAutomatic = 6,
        [TypeLibVar(TypeLibVarFlags.FHidden)]
        ldcDatasetFormatADOStream = 7,
    } // ldcDatasetFormatEnum 

    [Guid("139D1904-10CA-4238-BDB8-A90F911A7BF0")]
    public enum ldcLogModeEnum
    {
        ldcLogModeErrors = 3,
        ldcLogModeAll = 255,
    } // ldcLogModeEnum 

    [Guid("8CA0D6BB-9CE2-4583-B2DB-15F105B662D6")]
    public enum ldcLogTypeEnum
    {
        /// <summary>
        /// The values skip 3 and 5, so a range check such as Type &lt;= 2 misses both audit types.
        /// </summary>
        ldcLogTypeNone = -1,
        ldcLogTypeInformation = 0,
        ldcLogTypeWarning = 1,
        ldcLogTypeError = 2,
        ldcLogTypeAuditSuccess = 4,
        ldcLogTypeAuditFailure = 6,
    } // ldcLogTypeEnum 

    [Guid("03A15746-034C-41D5-98D9-C1F0511F6D20")]
    public enum ldcSyncDirectionEnum
    {
        /// <summary>
        /// InOut is In plus Out: 3 = 1 | 2.
        /// </summary>
        ldcSyncDirectionDefault = 0,
        ldcSyncDirectionIn = 1,
        ldcSyncDirectionOut = 2,
        ldcSyncDirectionInOut = 3,
    } // ldcSyncDirectionEnum 

    [Guid("1D4A21C5-F9E4-4555-AC4E-173B428B0A86")]
    public enum ldcSyncStatusEnum
    {
        /// <summary>
        /// In, Out and InOut use the two low bits, as in ldcSyncDirectionEnum; Synchronizing,
        /// EndSynchronizing and Failed each take a separate bit: 4, 8 and 16.
        /// </summary>
        ldcSyncStatusNone = 0,
        ldcSyncStatusIn = 1,
        ldcSyncStatusOut = 2,
        ldcSyncStatusInOut = 3,
        ldcSyncStatusSynchronizing = 4,
        ldcSyncStatusEndSynchronizing = 8,
        ldcSyncStatusFailed = 16,
    } // ldcSyncStatusEnum 

    [Guid("BABE3C21-2CC3-11D5-BEA2-0050042082C2")]
    public enum ldcUpdateModeEnum
    {
        /// <summary>
        /// Each async mode is its plain mode plus 2: DirectAsync 2 = Direct 0 + 2, and BatchAsync 3
        /// = Batch 1 + 2.
        /// </summary>
        ldcUpdateModeDirect = 0,
        ldcUpdateModeBatch = 1,
        ldcUpdateModeDirectAsync = 2,
        ldcUpdateModeBatchAsync = 3,
    } // ldcUpdateModeEnum 

    [Guid("0675ACB4-F48C-40CA-A030-0946A2E6D49E")]
    public enum ldcXMLFormatEnum
    {
        /// <summary>
        /// The numbers 2, 4, 5 and 6 are the same as those of the XML, ZIP, BWT and Automatic
        /// members of ldcDatasetFormatEnum.
        /// </summary>
        [TypeLibVar(TypeLibVarFlags.FHidden)]
        ldcXMLFormatString = 2,
        ldcXMLFormatCompressionZIP = 4,
        ldcXMLFormatCompressionBWT = 5,
        [TypeLibVar(TypeLibVarFlags.FHidden)]
        ldcXMLFormatAutomatic = 6,
    } // ldcXMLFormatEnum 
}
