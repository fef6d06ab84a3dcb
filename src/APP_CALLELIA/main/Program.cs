using System.Windows.Forms;

namespace EVDAVAN
{
    class Program
    {
    }
}
