using System;


namespace VRSketch4
{
    /* Where a ComponentDefinition stands in the current load: GeomBkgndThread sets 'cookie' to its
     * "waiting for data" object, then to its "got data" object once the definition's entities came.
     * A struct, so that a new definition's default flag is "no cookie".
     */
    public struct ComponentDefinitionReadyFlag
    {
        /// <summary>
        /// Stays null until GeomBkgndThread sets one of its objects.
        /// </summary>
        public object cookie;
    }
}
