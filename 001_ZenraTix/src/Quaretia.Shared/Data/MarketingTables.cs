/*
 * Activity states: NotStarted is zero; Running, Finished, Cancelled follow as 1–3.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Quaretia.Shared.Data;

public enum ActivityStatus
{
    NotStarted = 0,
    Running,
    Finished,
    Cancelled
}
