/*
 * Base for stored entities: an id, timestamps, a processed flag with its time, and a session key
 * capped at 40 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace BellaLin.Quavovio.DataConnectorClasses.Entities;

public abstract class EntityBase
{
    protected EntityBase()
    {
        // One local-time read makes both starting timestamps identical.
        DateTime now = DateTime.Now;
        TimeCreated = now;
        TimeUpdated = now;
    }

    public int Id { get; set; }
    public DateTime TimeCreated { get; set; }
    public DateTime TimeUpdated { get; set; }
    public DateTime TimeProcessed { get; set; }
    public bool Processed { get; set; }
    [MaxLength(40)]
    public string SessionGuid { get; set; }

}
