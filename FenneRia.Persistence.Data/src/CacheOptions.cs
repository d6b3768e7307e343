/*
 * Cache lifetime in minutes: defaults to 60, and validation accepts 1 to 1440.
 */
using System.ComponentModel.DataAnnotations;

namespace FenneRia.Persistence.Data;

public class CacheOptions
{
    [Range(1, 1440, ErrorMessage = "TtlMinutes must be between 1 and 1440")]
    public int TtlMinutes { get; set; } = 60;
}
