/*
 * Shapes a customer-flow reply: a result code and a name wrap nested data holding an action plus
 * integer lists of enter, leave and pass counts and error entries.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AllatoPeopleCounting.UI
{
    public class CustomerFlowResponse
    {
        public int Ret { get; set; }
        public string Name { get; set; }
        public CustomerFlowData CustomerFlowData { get; set; }
    }

    public class CustomerFlowData
    {
        public string Action { get; set; }
        public List<int> FlowEnterCount { get; set; }
        public List<int> FlowLeaveCount { get; set; }
        public List<int> FlowPassCount { get; set; }
        public List<int> errormessge { get; set; }
    }
}
