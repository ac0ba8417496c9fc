#region Using Directives

using System.Collections.Generic;

#endregion

namespace EM.ServiceInterfaces
{
    /// <summary>
    /// The configuration that ServiceBL.Init takes.
    /// </summary>
    public interface IBaseConfiguration
    {
        List<string> ServiceNames { get; }
        bool IsDebugData { get; }
        int TestPort { get; }
    }//I
}//NS
