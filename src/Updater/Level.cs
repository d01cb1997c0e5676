
/*
 * Seven named integer values from 0 to 6, each set explicitly.
 */
namespace Updater
{
    enum Level
    {
        Checking = 0,
        EnterCode = 1,
        Activating = 2,
        Connected = 3,
        CodeRejected = 4,
        NeedsRepair = 5,
        Unavailable = 6,
    }
}
