using System;
using System.Data.Common;
using Obbetec.Data.GarveDex;
using System.ComponentModel;

namespace Obbetec.Data.GarveDex
{
    /* Description: -RowUpdated event handler
     */
    public delegate void ObbetecRowUpdatedEventHandler(Object sender, ObbetecRowUpdatedEventArgs e);

    /* Description: -RowUpdating event handler
     */
    public delegate void ObbetecRowUpdatingEventHandler(Object sender, ObbetecRowUpdatingEventArgs e);
}
