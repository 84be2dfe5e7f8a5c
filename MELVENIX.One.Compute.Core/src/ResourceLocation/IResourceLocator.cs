/*
 * Maps a workspace resource URI to another URI for that resource.
 */
using System;

namespace MELVENIX.One.Compute.Core.ResourceLocation {
    public interface IResourceLocator {
        Uri LocateResource(Uri workspaceResourceUri);
    }
}
