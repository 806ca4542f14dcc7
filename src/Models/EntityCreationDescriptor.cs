/*
 * Pairs an entity instance with an untyped Dto object in one mutable holder, and the constructor
 * sets both.
 */
using Aldavo.Labs.Abstractions.Repository.Contracts;

namespace Aldavo.Labs.Abstractions.Repository.Models
{
    public class EntityCreationDescriptor<TEntity>
    {
        public TEntity Entity { get; set; }
        
        public object Dto { get; set; }

        public EntityCreationDescriptor(TEntity entity, object dto)
        {
            Entity = entity;
            Dto = dto;
        }
    }
}
