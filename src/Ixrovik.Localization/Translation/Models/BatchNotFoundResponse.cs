/*
 * Response shape carrying an id and a flag telling whether it exists.
 */
using System;

namespace Ixrovik.Localization.Translation.Models;

public class BatchNotFoundResponse
{
    public Guid Id { get; set; }
    public bool Exists { get; set; }
}
