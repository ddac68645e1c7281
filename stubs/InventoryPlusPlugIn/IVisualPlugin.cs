// Stand-in for the host program's plug-in contract: only the members that the plug-in in src/ implements and uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace InventoryPlusPlugIn
{
    public enum PluginType
    {
        BarcodeManual
    }

    public class PluginEventArgs : EventArgs
    {
        public PluginType pluginType { get; set; }
        public object param { get; set; }
    }

    public interface IVisualPlugin
    {
        string Name { get; set; }
        string Connection { get; set; }
        string ImagePath { get; set; }
        byte[] image { get; }
        List<PluginType> Extention { get; }
        object param { get; set; }
        int Permission { get; }

        event PropertyChangedEventHandler PropertyChanged;
        event EventHandler<PluginEventArgs> RaisePluginEvent;

        void Proc();
        void Func(object parmIn);
        object GetView();
        object GetView(object paramIn);
    }
}
