namespace SearchAPI {
    using System;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// Windows Search (searchapi.h): the search manager, its catalog manager and the query helper
    /// that turns a user query into Windows Search SQL and gives the OLE DB connection string.
    /// The members are declared in vtable order; only the ones the program calls carry exact types.
    /// </summary>
    [ComImport]
    [Guid("AB310581-AC80-11D1-8DF3-00C04FB6EF69")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISearchManager {
        
        void GetIndexerVersionStr([MarshalAs(UnmanagedType.LPWStr)] out string ppszVersionString);
        
        void GetIndexerVersion(out uint pdwMajor, out uint pdwMinor);
        
        IntPtr GetParameter([In, MarshalAs(UnmanagedType.LPWStr)] string pszName);
        
        void SetParameter([In, MarshalAs(UnmanagedType.LPWStr)] string pszName, [In] IntPtr pValue);
        
        string ProxyName { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        
        string BypassList { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        
        void SetProxy([In] int sUseProxy, [In] int fLocalByPassProxy, [In] uint dwPortNumber, [In, MarshalAs(UnmanagedType.LPWStr)] string pszProxyName, [In, MarshalAs(UnmanagedType.LPWStr)] string pszByPassList);
        
        [return: MarshalAs(UnmanagedType.Interface)]
        ISearchCatalogManager GetCatalog([In, MarshalAs(UnmanagedType.LPWStr)] string pszCatalog);
    }
    
    /// <summary>
    /// The CSearchManager coclass: <c>new CSearchManager()</c> creates the system's search manager.
    /// </summary>
    [ComImport]
    [Guid("AB310581-AC80-11D1-8DF3-00C04FB6EF69")]
    [CoClass(typeof(CSearchManagerClass))]
    public interface CSearchManager : ISearchManager {
    }
    
    [ComImport]
    [Guid("7D096C5F-AC08-4F1F-BEB7-5C22C517CE39")]
    [ClassInterface(ClassInterfaceType.None)]
    public class CSearchManagerClass {
    }
    
    [ComImport]
    [Guid("AB310581-AC80-11D1-8DF3-00C04FB6EF50")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISearchCatalogManager {
        
        string Name { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        
        IntPtr GetParameter([In, MarshalAs(UnmanagedType.LPWStr)] string pszName);
        
        void SetParameter([In, MarshalAs(UnmanagedType.LPWStr)] string pszName, [In] IntPtr pValue);
        
        void GetCatalogStatus(out int pStatus, out int pPausedReason);
        
        void Reset();
        
        void Reindex();
        
        void ReindexMatchingURLs([In, MarshalAs(UnmanagedType.LPWStr)] string pszPattern);
        
        void ReindexSearchRoot([In, MarshalAs(UnmanagedType.LPWStr)] string pszRootURL);
        
        uint ConnectTimeout { set; get; }
        
        uint DataTimeout { set; get; }
        
        int NumberOfItems();
        
        void NumberOfItemsToIndex(out int plIncrementalCount, out int plNotificationQueue, out int plHighPriorityQueue);
        
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string URLBeingIndexed();
        
        uint GetURLIndexingState([In, MarshalAs(UnmanagedType.LPWStr)] string pszUrl);
        
        IntPtr GetPersistentItemsChangedSink();
        
        void RegisterViewForNotification([In, MarshalAs(UnmanagedType.LPWStr)] string pszView, [In] IntPtr pViewChangedSink, out uint pdwCookie);
        
        void GetItemsChangedSink([In] IntPtr pISearchNotifyInlineSite, [In] ref Guid riid, out IntPtr ppv, out Guid pGUIDCatalogResetSignature, out Guid pGUIDCheckPointSignature, out uint pdwLastCheckPointNumber);
        
        void UnregisterViewForNotification([In] uint dwCookie);
        
        void SetExtensionClusion([In, MarshalAs(UnmanagedType.LPWStr)] string pszExtension, [In] int fExclude);
        
        IntPtr EnumerateExcludedExtensions();
        
        [return: MarshalAs(UnmanagedType.Interface)]
        ISearchQueryHelper GetQueryHelper();
    }
    
    [ComImport]
    [Guid("AB310581-AC80-11D1-8DF3-00C04FB6EF63")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISearchQueryHelper {
        
        string ConnectionString { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        
        uint QueryContentLocale { set; get; }
        
        uint QueryKeywordLocale { set; get; }
        
        int QueryTermExpansion { set; get; }
        
        _SEARCH_QUERY_SYNTAX QuerySyntax { set; get; }
        
        string QueryContentProperties { [param: MarshalAs(UnmanagedType.LPWStr)] set; [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        
        string QuerySelectColumns { [param: MarshalAs(UnmanagedType.LPWStr)] set; [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        
        string QueryWhereRestrictions { [param: MarshalAs(UnmanagedType.LPWStr)] set; [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        
        string QuerySorting { [param: MarshalAs(UnmanagedType.LPWStr)] set; [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GenerateSQLFromUserQuery([In, MarshalAs(UnmanagedType.LPWStr)] string pszQuery);
        
        void WriteProperties([In] int itemID, [In] uint dwNumberOfColumns, [In] IntPtr pColumns, [In] IntPtr pValues, [In] IntPtr pftGatherModifiedTime);
        
        int QueryMaxResults { set; get; }
    }
}
