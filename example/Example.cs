using System.Diagnostics.IntelliTrace;

[assembly: Category(Id = "example", Description = "Example events")]
[assembly: ModuleSpecification(Id = "example", MinVersion = 1)]

namespace Example
{
    /// <summary>
    /// A class whose methods IntelliTrace records once RegUtil has registered them.
    /// </summary>
    public class Orders
    {
        [DiagnosticEvent(SettingsName = "Order placed", SettingsDescription = "An order is placed", Enabled = true)]
        [Binding(ShortDescription = "Order placed for {0}", LongDescription = "{1} items are ordered by {0}")]
        [return: DataQuery(Name = "total")]
        public static decimal Place([DataQuery(MaxSize = 256)] string customer, [DataQuery] int count)
        {
            return count * 9.5m;
        }

        [DiagnosticEvent(SettingsName = "Order cancelled", SettingsDescription = "An order is cancelled")]
        [Binding(ProgrammableQueryType = typeof(CancelQuery))]
        public static void Cancel(int orderId)
        {
        }
    }

    /// <summary>
    /// The programmable data query that IntelliTrace runs for a cancelled order.
    /// </summary>
    public class CancelQuery
    {
    }
}
