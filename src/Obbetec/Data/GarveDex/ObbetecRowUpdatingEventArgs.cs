/*
 * Row-updating event data whose Command is typed as ObbetecCommand. Its setter lets a RowUpdating
 * handler swap in another ObbetecCommand for the current row.
 */
using System.Data;
using System.Data.Common;

namespace Obbetec.Data.GarveDex
{
    public class ObbetecRowUpdatingEventArgs: RowUpdatingEventArgs
    {
        public virtual ObbetecCommand Command
        {
            get
            {
                return (ObbetecCommand)base.Command;
            }
            set
            {
                base.Command = value;
            }
        }

        public ObbetecRowUpdatingEventArgs(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
          : base(dataRow, command, statementType, tableMapping)
        {
        }
    }
}
