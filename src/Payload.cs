/*
 * Base for packet bodies that serialize to bytes and report their RemoterDataType.
 */
using System;

namespace Remoter
{
    public abstract class Payload : DataStructBase
    {
        public abstract DataHeader.RemoterDataType Type { get; }
    }
}
