#extension GL_ARB_shading_language_420pack : require
// parameter DisplacementScroll 2
#ifdef GL_ES
precision mediump float;
precision mediump int;
#endif

uniform vec4 ps_uniforms_vec4[1];
uniform sampler2D ps_s0;
layout(binding = 1) uniform sampler2D DisplacementMap;
varying vec4 vFrontColor;
varying vec4 vTexCoord0;

void main()
{
	vec2 displacement = texture2D(DisplacementMap, vTexCoord0.xy + ps_uniforms_vec4[0].xy).xy - 0.5;
	gl_FragColor = texture2D(ps_s0, vTexCoord0.xy + displacement * 0.2) * vFrontColor;
}
