/*
 * Choice of point distribution algorithm, each member with an explicit value.
 */
namespace Backend.Galaxy.GalaxyModels {
    public enum DistributionMethod {
        TrianglePointPicking = 0,
        VoronoidAreaSplitting = 1,
        LeastDistanceDistribution = 2,
    }
}
