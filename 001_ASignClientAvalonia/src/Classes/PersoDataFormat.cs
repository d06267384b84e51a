/*
 * Declares an enum with two named values for picking a data format.
 */
namespace ASignClientAvalonia.Classes
{
    public enum PersoDataFormat
    {
         /// <summary>
         /// Values are implicit: ACOS is 0, ECARD is 1, so default is ACOS.
         /// </summary>
         ACOS,ECARD,
    }
}
