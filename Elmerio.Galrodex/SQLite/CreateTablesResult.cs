/*
 * Collects an integer result per mapped model type for a table-creation run.
 */
using System;
using System.Collections.Generic;

namespace SQLite
{
    public class CreateTablesResult
    {
        public Dictionary<Type, int> Results { get; private set; }

        internal CreateTablesResult()
        {
            this.Results = new Dictionary<Type, int>();
        }
    }
}
