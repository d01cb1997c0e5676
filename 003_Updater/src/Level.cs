using System.Windows.Forms;
using System.Text.Json;

namespace Updater
{
    /// <summary>
    /// Seven consecutive values 0 through 6, one per prompt level.
    /// </summary>
    enum Level
    {
        Option0 = 0,
        Option1 = 1,
        Option2 = 2,
        Option3 = 3,
        Option4 = 4,
        Option5 = 5,
        Option6 = 6,
    }
}
