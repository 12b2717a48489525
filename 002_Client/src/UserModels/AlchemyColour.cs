/*
 * Names eight alchemy colours, Destruction through Fortune, valued zero to seven.
 */
using Library;

namespace Client.UserModels
{
    public enum AlchemyColour
    {
        Destruction,
        Nature,
        Spirit,
        Experience,
        Life,
        Protection,
        Warding,
        Fortune       
    }
}
