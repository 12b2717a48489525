/*
 * Names five brewing states, from Idle through Completed or Failed.
 */
using Library;

namespace Client.UserModels
{
    public enum AlchemyBrewState
    {
        Idle,
        Brewing,
        WaitingForResult,
        Completed,
        Failed
    }
}
