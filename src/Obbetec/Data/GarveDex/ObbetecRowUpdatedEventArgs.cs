/*
 * Row-updated event data whose Command is typed as ObbetecCommand; the cast throws
 * InvalidCastException if the base holds another command type.
 */
using System.Data;
using System.Data.Common;

namespace Obbetec.Data.GarveDex
{
    public class ObbetecRowUpdatedEventArgs: RowUpdatedEventArgs
    {
        public virtual ObbetecCommand Command
        {
            get
            {
                return (ObbetecCommand)base.Command;
            }
        }

        public ObbetecRowUpdatedEventArgs(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
          : base(dataRow, command, statementType, tableMapping)
        {
        }
    }
}
