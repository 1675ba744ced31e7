namespace MissingAnimations {
    // A pose writer that must run before the cloth reads the bones (see ClothPrePosePatch).
    internal interface IPreCloth {
        void PreCloth();
        Body ClothBody { get; }
    }
}
