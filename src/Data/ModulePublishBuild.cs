/*
 * Bundles the outcome of a publish build: bundle bytes, content, error, checks and embeds.
 */
using System.Collections.Generic;
using Selbevex.Core;

namespace RalriTor.Data
{
    public sealed record ModulePublishBuild(
        byte[]? Bundle, ModuleBundleContent? Content, ModuleBundle.Failure? Error,
        IReadOnlyList<ModuleCheck> Checks, IReadOnlyList<ModulePublishEmbed> Embeds);
}
