// Stand-in for the maker's GALREVAN.Framework: object mapping on the AutoMapper package.
using AutoMapper;

namespace GALREVAN.Framework.ApiUtils
{
    public static class AutoMapperUtils
    {
        public static TDestination AutoMap<TSource, TDestination>(TSource source)
        {
            var config = new MapperConfiguration(cfg => cfg.CreateMap<TSource, TDestination>());
            return config.CreateMapper().Map<TDestination>(source);
        }
    }
}
