/*
 * Links a file to an optional media type; validation requires the file.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Mdm.Models
{
    public class Media
    {
        public Guid Id { get; set; }

        [Required]
        public File? File { get; set; }

        public MediaType? MediaType { get; set; }
    }
}
