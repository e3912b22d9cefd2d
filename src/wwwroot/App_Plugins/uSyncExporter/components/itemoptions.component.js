(function () {
    'use strict';

    angular.module('umbraco').component('usyncItemOptions', {
        bindings: { options: '=' },
        template: '<label ng-repeat="flag in ::$ctrl.flags" class="usync-option">' +
            '<input type="checkbox" ng-model="$ctrl.options[flag.key]"> {{::flag.label}}</label>',
        controller: function () {
            this.flags = [
                { key: 'includeChildren', label: 'Children' },
                { key: 'includeAncestors', label: 'Ancestors' },
                { key: 'includeDependencies', label: 'Dependencies' },
                { key: 'includeMedia', label: 'Media' },
                { key: 'includeLinked', label: 'Linked items' }
            ];
        }
    });
})();
