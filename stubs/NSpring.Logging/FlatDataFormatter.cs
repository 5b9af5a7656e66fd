// Stands in for the NSpring logging library: its FlatDataFormatter, which src/Log.cs only hands
// to the event formatter, since its events carry no data.
namespace NSpring.Logging.DataFormatters
{
   public class FlatDataFormatter {
   }
}
