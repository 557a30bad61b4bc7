namespace SearchAPI {
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// Defined values that specify which query syntax will be used for parsing the incoming query.
    /// </summary>
    [TypeIdentifier("00000000-0000-0000-0000-000000000000", "SearchAPI._SEARCH_QUERY_SYNTAX")]
    public enum _SEARCH_QUERY_SYNTAX {
        
        /// <summary>
        /// When parsing the query, use the current default syntax.
        /// </summary>
        SEARCH_NO_QUERY_SYNTAX,
        
        /// <summary>
        /// The Advanced Query Syntax is the standard query syntax of Windows.
        /// </summary>
        SEARCH_ADVANCED_QUERY_SYNTAX,
        
        /// <summary>
        /// The Natural Query Syntax is targeted at people who search in a non-technical way.
        /// </summary>
        SEARCH_NATURAL_QUERY_SYNTAX,
    }
}
