/*
 * Base contract for records: each carries a settable Guid identity.
 */
using System;

namespace MiniReader.Entities {

    public interface IRecord {
        Guid Id { get; set; }
    }

}
