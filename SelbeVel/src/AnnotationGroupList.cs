/*
 * Keeps annotations in numbered groups, stored as a list of lists indexed by group number.
 * AddAnnotation caches the last group it wrote to, and SetGroups and Clear reset that cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using SelbeVel.Annotations;

namespace SelbeVel
{
    public class AnnotationGroupList
    {
        /// <summary>
        /// A group can exist yet be empty, because AddAnnotation pads any gap with new lists.
        /// </summary>
        private List<List<Annotation>> _groups = new List<List<Annotation>>();
        /// <summary>
        /// With _lastList, this caches the group last added to, so repeated adds to one group skip
        /// the padding loop; -1 means no cache.
        /// </summary>
        private int _lastGroup = -1;
        private List<Annotation> _lastList;

        public List<List<Annotation>> Groups
        { get { return _groups; } }

        public void SetGroups(List<List<Annotation>> groups)
        {
            // The cache is reset because it could still point into the replaced groups.
            this._groups = groups;
            _lastGroup = -1;
            _lastList = null;
        }

        /// <summary>
        /// Both modes build new group lists, so changing the clone's lists leaves this instance's
        /// alone; only isDeep also copies each Annotation.
        /// </summary>
        public AnnotationGroupList Clone(bool isDeep)
        {
            AnnotationGroupList clone = new AnnotationGroupList();
            for(int i = 0; i < _groups.Count; i++)
            {
                List<Annotation> list = _groups[i]; 
                List<Annotation> cloneList = new List<Annotation>();
                for(int j = 0; j < list.Count; j++)
                {
                    if (isDeep)
                        cloneList.Add(list[j].Clone());
                    else
                        cloneList.Add(list[j]);
                }
                clone._groups.Add(cloneList);
            }
            return clone;
        }

        public void AddAnnotation(int group, Annotation annotation)
        {
            if (_lastGroup == group)
            {
                _lastList.Add(annotation);
                return;
            }
            // Example: on an empty instance, group 3 appends four lists, leaving groups 0 to 2
            // empty.
            while(group >= _groups.Count)
            {
                _groups.Add(new List<Annotation>());
            }
            _lastGroup = group;
            _lastList = _groups[group];
            _lastList.Add(annotation);
        }

        public List<Annotation> GetGroup(int group)
        {
            // Unlike Get, an index past the end returns null instead of throwing.
            if (group < _groups.Count)
                return _groups[group];
            else 
                return null;
        }

        public Annotation Get(int group, int index)
        {
            return _groups[group][index];
        }

        public void Clear()
        {
            this._groups.Clear();
            _lastGroup = -1;
            _lastList = null;
        }

        public int IndexOf(List<Annotation> list)
        {
            // List doesn't override Equals, so this matches the same list instance, or returns -1.
            return this._groups.IndexOf(list);
        }

        public int Count
        { get { return _groups.Count; } }

        public bool HasAnnotations
        {
            get
            {
                // Padding groups are empty, so a nonzero Count alone does not mean there are
                // annotations.
                foreach (List<Annotation> list in _groups)
                    if (list.Count > 0)
                        return true;
                return false;
            }
        }
    }
}
