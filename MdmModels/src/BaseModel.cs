/*
 * Shared timestamps: CreatedOn takes the local time at construction, and DeletedOn starts at
 * MinValue rather than null.
 */
using System;

namespace Mdm.Models
{
    public class BaseModel
    {
        public DateTime CreatedOn { get; set; } = DateTime.Now;

        public DateTime? DeletedOn { get; set; } = DateTime.MinValue;
    }
}
