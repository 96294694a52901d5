#extension GL_ARB_shading_language_420pack : require
// parameter LightDirection 3 3
// parameter LightColor 3 3
#ifdef GL_ES
precision mediump float;
precision mediump int;
#endif

uniform vec4 ps_uniforms_vec4[6];
uniform sampler2D ps_s0;
layout(binding = 1) uniform sampler2D NormalMap;
varying vec4 vFrontColor;
varying vec4 vTexCoord0;

void main()
{
	vec4 colour = texture2D(ps_s0, vTexCoord0.xy) * vFrontColor;
	vec3 normal = normalize(texture2D(NormalMap, vTexCoord0.xy).xyz * 2.0 - 1.0);
	vec3 light = ps_uniforms_vec4[3].xyz * max(dot(normal, ps_uniforms_vec4[0].xyz), 0.0)
		+ ps_uniforms_vec4[4].xyz * max(dot(normal, ps_uniforms_vec4[1].xyz), 0.0)
		+ ps_uniforms_vec4[5].xyz * max(dot(normal, ps_uniforms_vec4[2].xyz), 0.0);
	gl_FragColor = vec4(colour.rgb * light, colour.a);
}
