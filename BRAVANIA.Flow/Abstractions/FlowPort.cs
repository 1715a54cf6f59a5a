/*
 * Describes one node port: a fixed name, data type and required flag, plus a Value that anyone may
 * set.
 */
using BRAVANIA.Flow.Contracts.Interfaces;
using System;

namespace BRAVANIA.Flow.Abstractions
{
    public class FlowPort : IFlowPort
    {
        public string Name { get; }
        public Type DataType { get; }
        public bool IsRequired { get; }
        public object? Value { get; set; }

        public FlowPort(string name, Type dataType, bool isRequired = false)
        {
            Name = name;
            DataType = dataType;
            IsRequired = isRequired;
        }
    }
}
