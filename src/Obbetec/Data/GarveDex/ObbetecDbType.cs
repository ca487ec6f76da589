/*
 * Gives provider type names numeric codes. Several names share a value, such as NVarChar and NChar
 * at 25, VarChar and Char at 8, and UniqueIdentifier and Long at 32768. Converting a number back
 * to a name can therefore return either alias.
 */
using System;

namespace Obbetec.Data.GarveDex
{
    public enum ObbetecDbType {
        Bit        = 102,
        Money      = 101,
        SmallMoney = 100,
        Blob       = 32771,
        NText      = 32772,
        NVarChar   = 25,
        NChar      = 25,
        VarChar    = 8,
        Char       = 8,
        Float      = 4,
        Double     = 5,
        UniqueIdentifier = 32768,
        BigInt     = 32769,
        Int        = 3,
        SmallInt   = 2,
        TinyInt    = 2,
        Text       = 32770,
        DateTime   = 7,
        Decimal    = 2048,
        Null       = 1,
        Guid       = 72,
        Long       = 32768,
        Enumeration = 32770,
        AlwaysNumericEnumeration = 32771,
        AlwaysStringEnumeration = 32772
    }
}
