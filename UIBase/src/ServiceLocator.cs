/*
 * Keeps a process-wide registry that maps each type to a ready instance, a Lazy<T> or a factory
 * delegate, each kind in its own dictionary. Get<T> checks them in that order and returns
 * default(T) when none matches. The static constructor calls Clear so the dictionaries exist
 * before first use.
 */
namespace UIBase
{
    using System;
    using System.Collections.Generic;

    public static class ServiceLocator
    {
        static ServiceLocator()
        {
            Clear();
        }

        private static Dictionary<Type, object> _objects;
        private static Dictionary<Type, object> _lazyObjects;
        private static Dictionary<Type, object> _creators;

        public static void Register<T>(Lazy<T> instance)
        {
            _lazyObjects[typeof(T)] = instance;
        }

        public static void Register<T>(T instance)
        {
            _objects[typeof(T)] = instance;
        }

        public static void Register<T>(Func<T> creator)
        {
            // Add throws on a duplicate type, unlike the other two overloads, which overwrite the
            // earlier entry.
            _creators.Add(typeof(T), creator);
        }

        public static T Get<T>()
        {
            var type = typeof(T);
            if (_objects.ContainsKey(type))
            {
                return (T)_objects[type];
            }
            else if (_lazyObjects.ContainsKey(type))
            {
                return ((Lazy<T>)_lazyObjects[type]).Value;
            }
            else if (_creators.ContainsKey(type))
            {
                // Invokes the creator on every Get, so results are not cached.
                return ((Func<T>)_creators[type])();
            }
            else
            {
                return default(T);
            }
        }

        public static void UnRegister<T>()
        {
            var type = typeof(T);
            // Removes the type from the first matching dictionary only, so entries in later ones
            // remain.
            if (_objects.ContainsKey(type))
            {
                _objects.Remove(type);
            }
            else if (_lazyObjects.ContainsKey(type))
            {
                _lazyObjects.Remove(type);
            }
            else if (_creators.ContainsKey(type))
            {
                _creators.Remove(type);
            }
        }

        public static void Clear()
        {
            _objects = new Dictionary<Type, object>();
            _lazyObjects = new Dictionary<Type, object>();
            _creators = new Dictionary<Type, object>();
        }
    }
}
