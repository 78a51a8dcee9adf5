// Stand-in for the EIF application's components and definitions (the maker's, which can't be had):
// the components the plug-in creates by name, and the enums and interfaces it uses.
using System;
using System.Collections.Generic;
using TorneTec.Hbc.Data;
using torneTec.EIF.Dataobject.Definitions.SWModule;
using torneTec.EIF.GUI.Definitions;
using torneTec.EIF.GUI.Definitions.Interfaces;
using torneTec.EIF.Messages.Definitions;
using torneTec.EIF.Messages.Definitions.Interfaces;

namespace torneTec.EIF
{
    /// <summary>A component of the host application, created by name.</summary>
    public class Object
    {
        public static T CreateObject<T>(string name) where T : Object
        {
            return (T)Host.Current.Components[name];
        }

        public static T GetInterface<T>(Object obj)
        {
            return obj.GetInterface<T>();
        }

        public T GetInterface<T>()
        {
            return (T)(object)this;
        }
    }

    /// <summary>torneTec.EIF.MainGUI: keeps the wait-cursor state.</summary>
    public class MainGUI : Object, IFMainGUI
    {
        public bool WaitCursor { get; private set; }

        public void ShowWaitCursor(bool show)
        {
            WaitCursor = show;
        }
    }

    /// <summary>torneTec.EIF.ApplRoot: writes each message to standard output and keeps it.</summary>
    public class ApplRoot : Object, IFMessages, IFMessagesProgress
    {
        private readonly Dictionary<int, int> progressCounts = new Dictionary<int, int>();
        private int lastHandle;

        public List<string> Messages { get; } = new List<string>();

        public void AddMessage(MessageType type, string source, object context, string format, params object[] args)
        {
            Write($"{type} {source}: {string.Format(format, args)}");
        }

        public int GetProgressHandle(string source, int count)
        {
            progressCounts[++lastHandle] = count;
            return lastHandle;
        }

        public void AddMessage(int handle, int current, string source, string format, params object[] args)
        {
            Write($"{source} [{current}/{progressCounts[handle]}]: {string.Format(format, args)}");
        }

        public void ReleaseProgressHandle(int handle)
        {
            progressCounts.Remove(handle);
        }

        private void Write(string message)
        {
            Messages.Add(message);
            Console.WriteLine(message);
        }
    }

    /// <summary>torneTec.EIF.GuiConfiguration: the occurrence filters and the name-filter relation the host set.</summary>
    public class GuiConfiguration : Object, IFGUILibrary
    {
        public Dictionary<Occurrence.Flags, FilterOptions> Filters { get; } = new Dictionary<Occurrence.Flags, FilterOptions>();

        public IRelationAccessor FilterRelation { get; set; }

        public object GetFilters()
        {
            return Filters;
        }

        public object GetFilterRelation()
        {
            return FilterRelation;
        }
    }
}

namespace torneTec.EIF.Messages.Definitions
{
    public enum MessageType
    {
        Error,
        ERROR = Error
    }
}

namespace torneTec.EIF.Messages.Definitions.Interfaces
{
    public interface IFMessages
    {
        void AddMessage(MessageType type, string source, object context, string format, params object[] args);
    }

    public interface IFMessagesProgress
    {
        int GetProgressHandle(string source, int count);
        void AddMessage(int handle, int current, string source, string format, params object[] args);
        void ReleaseProgressHandle(int handle);
    }
}

namespace torneTec.EIF.GUI.Definitions
{
    public enum FilterOptions
    {
        hide,
        temporarily_hide
    }
}

namespace torneTec.EIF.GUI.Definitions.Interfaces
{
    public interface IFGUILibrary
    {
        object GetFilters();
        object GetFilterRelation();
    }

    public interface IFMainGUI
    {
        void ShowWaitCursor(bool show);
    }
}

namespace torneTec.EIF.Dataobject.Definitions.SWModule
{
    public static class Occurrence
    {
        public enum Flags : uint
        {
            TypeFunctionPrototype = 1,
            Top = 2,
            TypeClass = 4,
            TypeDataObject = 8,
            TypeEvent = 16,
            NotSWPrototyped = 32,
            TypeInternalMethod = 128
        }
    }
}

namespace torneTec.EIF.Dataobject.Definitions.Application
{
    public enum Flags : uint
    {
        Original = 1,
        InnerSegment = 16,
        OuterSegment = 32,
        ConfigurationAddedFcnCall = 256
    }

    public enum CfgFlags : uint
    {
        InnerSegment = 20,
        OuterSegment = 36
    }
}
