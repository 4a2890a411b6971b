/*
 * File metadata with timestamps; only FileName is length-limited, to 100 characters, by
 * annotation.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Mdm.Models
{
    public class File : BaseModel
    {
        public Guid Id { get;set; }

        [MaxLength(100)]
        public string? FileName { get; set; }

        public string FilePath { get; set; }
    }
}
